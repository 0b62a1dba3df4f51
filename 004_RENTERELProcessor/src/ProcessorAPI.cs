/*
 * Cleans up processor request and response text. Input is HTML-decoded. When it contains '&', it
 * is split on '&' and each piece is cut back to its last '>', so only pieces that contain markup
 * survive, joined in order. For XML responses the joined text then loses every substring listed in
 * a configured file, via RemoveTags, and is rebuilt without namespaces, via RemoveAllNamespaces.
 * Most failures inside the try blocks fall back to the raw input or to the step's own input, but a
 * null request or response is trimmed before any try and throws.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Web;
using System.Configuration;
using System.Linq;

namespace RENTEREL.Processor
{
    public class ProcessorAPI
    {
        /// <summary>
        /// Turns the assembly's CodeBase URI into a file path and returns its folder; unescaping
        /// turns sequences such as %20 back into spaces.
        /// </summary>
        public string getAssemblyDirectory()
        {
            string retvalue = null;
            try
            {
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);

                retvalue = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
            catch (Exception e)
            {
                // Failures surface as a plain Exception that keeps only the original message.
                throw new Exception(e.Message);
            }
            return retvalue;
        }

        /// <summary>
        /// The pattern list is optional: a missing setting, missing file or read error returns the
        /// input unchanged.
        /// </summary>
        private string RemoveTags(string lpstrResponse)
        {
            string     strResponse = "";

            try
            {

                string     CONST_PROCESSOR_RESPONSE_TAG_REMOVE_LIST_KEY = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_TAG_REMOVE_LIST";

                string     tagsFile = System.Configuration.ConfigurationManager.AppSettings[CONST_PROCESSOR_RESPONSE_TAG_REMOVE_LIST_KEY];
                if (tagsFile != null)
                {
                    // The setting holds a file name relative to the assembly folder, joined with a
                    // backslash.
                    string     filePath = getAssemblyDirectory() + "\\" + tagsFile;

                    strResponse   = lpstrResponse;

                    using (StreamReader sr = new StreamReader(filePath))
                    {
                        string     line;

                        while ((line = sr.ReadLine()) != null)
                        {
                            // Empty lines are skipped because they cannot be used as a search
                            // string.
                            if (line.Length == 0)
                                continue;
                            // The loop runs again because a deletion can join text into a new
                            // match: removing "ab" from "aabb" leaves "ab", which the next pass
                            // removes.
                            do
                            {
                                strResponse   = strResponse.Replace(line, "");
                            }
                            while (strResponse.IndexOf(line) >= 0);
                        }
                        sr.Close();
                    }
                }
                else
                {
                    strResponse   = lpstrResponse;
                }
            }
            catch (Exception e)
            {
                strResponse   = lpstrResponse;
            }
            return strResponse;
        }



        /// <summary>
        /// Callers reverse a segment so that IndexOf finds its last '&gt;' as the first one.
        /// </summary>
        public static string Reverse(string s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
        /// <summary>
        /// The mode must be exactly "XML" or "JSON". With no '&amp;', JSON or any other mode
        /// returns an empty string.
        /// </summary>
        public string CleanupResponse(string lpstrResponse, string lpstrProcessorAPI)
        {
            string     strResponse = "";
            string     strSubResponse = HttpUtility.HtmlDecode(lpstrResponse.Trim());
            int        idx = 0;
            try
            {
                idx = strSubResponse.IndexOf("&");
                if (idx >= 0)
                {
                    string[]   arrResponse = strSubResponse.Split('&');
                    if (arrResponse.Length != 0)
                    {
                        if (lpstrProcessorAPI.Equals("XML"))
                        {
                            for (int idy = 0; idy < arrResponse.Length; idy++)
                            {
                                // For "id=7<r/>xyz", the first '>' in the reversed text is at
                                // index 3. Reversing back yields "id=7<r/>": text before the
                                // markup stays, the tail is cut. A segment with no '>' is dropped.
                                string    reverseStr = Reverse(arrResponse[idy]);
                                idx = reverseStr.IndexOf(">");
                                if (idx > -1)
                                {
                                    arrResponse[idy] = Reverse(reverseStr.Substring(idx));
                                    strResponse += arrResponse[idy];
                                }
                            }
                        }
                        else if (lpstrProcessorAPI.Equals("JSON"))
                        {
                            // idx still holds the first '&' from the check above, so "k=1&{...}"
                            // becomes "{...}".
                            strResponse = strSubResponse.Substring(idx + 1);
                        }
                    }
                    // Tag removal and namespace stripping run once, on the joined segments.
                    if (lpstrProcessorAPI.Equals("XML"))
                    {
                        strResponse = RemoveTags(strResponse);
                        strResponse = RemoveAllNamespaces(strResponse);
                    }
                }
                else if (lpstrProcessorAPI.Equals("XML"))
                {
                    // With no '&', this works on the raw argument, not the trimmed and decoded
                    // copy.
                    strResponse = RemoveTags(lpstrResponse);
                    strResponse = RemoveAllNamespaces(strResponse);
                }
            }
            catch (Exception e)
            {
                // After an exception, XML mode restarts from the raw argument; other modes return
                // an empty string.
                if (lpstrProcessorAPI.Equals("XML"))
                {
                    strResponse = RemoveTags(lpstrResponse);
                    strResponse = RemoveAllNamespaces(strResponse);
                }
            }
            return strResponse;
        }

        /// <summary>
        /// Unlike CleanupResponse, this takes no mode and strips namespaces both before splitting
        /// and after joining.
        /// </summary>
        public string CleanupRequest(string lpstrRequest)
        {
            string     strRequest = "";

            string     strSubRequest = HttpUtility.HtmlDecode(lpstrRequest.Trim());
            int        idx = 0;
            try
            {
                // Unparsable text comes back unchanged, so splitting still works on non-XML input.
                strSubRequest = RemoveAllNamespaces(strSubRequest);
                idx = strSubRequest.IndexOf("&");
                if (idx >= 0)
                {
                    string[]   arrRequest = strSubRequest.Split('&');
                    if (arrRequest.Length != 0)
                    {
                        for (int idy = 0; idy < arrRequest.Length; idy++)
                        {
                            string    reverseStr = Reverse(arrRequest[idy]);
                            idx = reverseStr.IndexOf(">");
                            if (idx > -1)
                            {
                                arrRequest[idy] = Reverse(reverseStr.Substring(idx));
                                strRequest += arrRequest[idy];
                            }
                        }
                        strRequest = RemoveAllNamespaces(strRequest);
                    }
                }
                else
                {
                    // Without '&', the raw argument is returned, so the decoded,
                    // namespace-stripped copy is not used.
                    strRequest = lpstrRequest;
                }
            }
            catch (Exception e)
            {
                strRequest = lpstrRequest;
            }
            return strRequest;
        }

        /// <summary>
        /// The text must parse as one root element; otherwise it is returned unchanged. On success
        /// XElement.ToString re-serializes it with indentation.
        /// </summary>
        public string RemoveAllNamespaces(string xmlDocument)
        {
            string lpstrXMLResults = xmlDocument;
            try
            {
                XElement xmlDoc = XElement.Parse(xmlDocument);
                lpstrXMLResults = RemoveAllNamespaces(xmlDoc).ToString();
            }
            catch (Exception e)
            {
            }
            return lpstrXMLResults;
        }


        /// <summary>
        /// Rebuilds the tree using local names only, so every element namespace is dropped. A leaf
        /// keeps its text and its attributes other than namespace declarations. An element with
        /// children keeps only the rebuilt child elements, so its attributes and any text mixed
        /// between children are lost.
        /// </summary>
        private XElement RemoveAllNamespaces(XElement xmlDocument)
        {
            if (!xmlDocument.HasElements)
            {
                XElement xElement = new XElement(xmlDocument.Name.LocalName);
                xElement.Value = xmlDocument.Value;
                // Only namespace declarations are filtered out, so a prefixed attribute keeps its
                // qualified name.
                foreach (XAttribute attribute in xmlDocument.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList())
                    xElement.Add(attribute);
                return xElement;
            }
            return new XElement(xmlDocument.Name.LocalName, xmlDocument.Elements().Select(el => RemoveAllNamespaces(el)));
        }

    }
}
