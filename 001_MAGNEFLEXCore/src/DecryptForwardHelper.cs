/*
 * Sends card-swipe, manual-card, EMV and reference-ID transactions through a generated web service
 * client and maps the reply back onto this layer's response objects. Each public Process method
 * builds a request payload by filling a template file, picks the payload URI, custom headers and
 * credentials, attaches card data and calls the service; in demo mode it maps a canned reply file
 * instead of calling out. Nearly every choice is an appSettings lookup whose key is built from the
 * function abbreviation and transaction type, and for EMV also the fallback indicator or card
 * type, trying the most specific key first and then broader ones. Replies are parsed as XML or
 * JSON according to the processor API setting, using configured XPath or JSONPath field mappings.
 * The raw reply is stored as a ProcessorResponse detail, which a later EMV REJECT reads back to
 * fill its {UniqueID} placeholder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using System.ServiceModel;
using System.IO;
using System.Xml;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using MAGNEFLEX.Core;
using MAGNEFLEX.Core.DecryptAndForwardV2WS;
using RENTEREL.Processor;

using MAGNEFLEXFunctionType = MAGNEFLEX.Core.MAGNEFLEXCommon.MAGNEFLEXFunctionType;
using MAGNEFLEXFaultException = MAGNEFLEX.Core.MAGNEFLEXCommon.MAGNEFLEXFaultException;

namespace MAGNEFLEX.Core
{
    /// <summary>
    /// Each instance reads its settings once, when the field initializers below run, and keeps one
    /// service client, helper, common object and processor API object for all of its calls. The
    /// lookup methods read appSettings again on every call, so only these fields are fixed when the
    /// helper is constructed. The public Process methods also assign
    /// ServicePointManager.SecurityProtocol, a process-wide setting, on every call.
    /// </summary>
    class DecryptForwardHelper
    {
        /// <summary>
        /// Generated service client built with its default constructor, so its endpoint and binding
        /// come from the configuration file. DECRYPTANDFORWARD_URL below is not that endpoint: it
        /// is the URI placed inside PayloadInfo on each request.
        /// </summary>
        DecryptAndForwardClient m_DANDFClient = new DecryptAndForwardClient();
        /// <summary>
        /// Used only for its AUTHENTICATION_USERNAME, AUTHENTICATION_CUSTOMERCODE and
        /// AUTHENTICATION_PASSWORD strings, which serve as XPath expressions when credentials are
        /// read from an AUTHENTICATION entry of AdditionalRequestData.
        /// </summary>
        MAGNEFLEXHelper m_MAGNEFLEXHelper = new MAGNEFLEXHelper();
        /// <summary>
        /// Supplies debugMessage and getAssemblyDirectory. Every template, header and demo file
        /// path in this class is that directory, a backslash and the configured file name, so the
        /// settings hold bare or relative file names.
        /// </summary>
        MAGNEFLEXCommon m_MAGNEFLEXCommon = new MAGNEFLEXCommon();
        /// <summary>
        /// Its CleanupResponse is applied, with the current processor API name, to every processor
        /// reply before parsing, to any embedded CDATA payload, and to the earlier reply read back
        /// for an EMV REJECT.
        /// </summary>
        ProcessorAPI m_MAGNEFLEXProcessorAPI = new ProcessorAPI();

        /// <summary>
        /// Default service credentials. They are used whenever the request does not supply all
        /// three of customer code, username and password through an AUTHENTICATION entry; a missing
        /// setting is sent as null.
        /// </summary>
        string DECRYPTANDFORWARD_USERNAME = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_UserName"];
        string DECRYPTANDFORWARD_CUSTOMERCODE = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_CustomerCode"];
        string DECRYPTANDFORWARD_PASSWORD = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_Password"];
        /// <summary>
        /// Default payload URI. LoadProcessorURL returns it when no function- and
        /// transaction-specific URL key exists, so it may itself be null when the setting is
        /// absent.
        /// </summary>
        string DECRYPTANDFORWARD_URL = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL"];
        /// <summary>
        /// Header file name used by LoadCustomHeaders when the chosen
        /// DECRYPTANDFORWARD_CUSTOM_HEADERS_ key is missing.
        /// </summary>
        string DECRYPTANDFORWARD_CUSTOM_HEADERS = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_CUSTOM_HEADERS"];
        /// <summary>
        /// These fixed swipe values fill EncryptedCardSwipe for reference-ID calls only; card-swipe
        /// and manual-card calls take theirs from the earlier reader response. A missing setting is
        /// sent as null.
        /// </summary>
        string DECRYPTANDFORWARD_FIXED_TRACK1 = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_FIXED_TRACK1"];
        string DECRYPTANDFORWARD_FIXED_TRACK2 = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_FIXED_TRACK2"];
        string DECRYPTANDFORWARD_FIXED_DEVICESERIAL = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_FIXED_DEVICESERIAL"];
        string DECRYPTANDFORWARD_FIXED_KSN = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_FIXED_KSN"];
        string DECRYPTANDFORWARD_FIXED_MAGNEPRINT = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_FIXED_MAGNEPRINT"];
        string DECRYPTANDFORWARD_FIXED_MAGNEPRINTSTATUS = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_FIXED_MAGNEPRINTSTATUS"];

        string DECRYPTANDFORWARD_PROCESSOR = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_PROCESSOR"];
        /// <summary>
        /// Read through GetProcessorAPI, which falls back to XML when this is missing or empty and
        /// upper-cases whatever it returns.
        /// </summary>
        string DECRYPTANDFORWARD_PROCESSOR_API = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_PROCESSOR_API"];
        string DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE"];

        /// <summary>
        /// Issuer authentication data used for EMV replies when the mapping or the mapped node does
        /// not supply one; it takes priority over the FIXED_ISSUERAUTHENTICATIONDATA field mapping.
        /// </summary>
        string FIXED_ISSUERAUTHENTICATIONDATA = System.Configuration.ConfigurationManager.AppSettings["FIXED_ISSUERAUTHENTICATIONDATA"];

        /// <summary>
        /// Compared case-insensitively with TRUE by each public Process method. The setting must
        /// exist, because ToUpper is called on it directly; a missing value makes the call fail in
        /// the general handler with code 107.
        /// </summary>
        string DECRYPTANDFORWARD_PROCESSOR_DEMOMODE = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_PROCESSOR_DEMOMODE"];
        /// <summary>
        /// Converted with Convert.ToDecimal, using the current culture, for demo card-swipe and
        /// manual-card calls only. A missing setting gives 0; non-numeric text throws a
        /// FormatException, which ends the call with code 107.
        /// </summary>
        string DECRYPTANDFORWARD_DEMO_MAGNEPRINT_SCORE = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_DEMO_MAGNEPRINT_SCORE"];

        /// <summary>
        /// Maps a function type to the token used in setting names. Any function type not listed
        /// returns null, which string concatenation treats as empty, so the built keys then contain
        /// two adjacent underscores, for example DECRYPTANDFORWARD_TEMPLATE__SALE, and match only
        /// if configured that way.
        /// </summary>
        string GetFunctionAbbreviation(MAGNEFLEXFunctionType lpFunctionType)
        {
            string _FunctionAbbreviation = null;
            switch (lpFunctionType)
            {
                case MAGNEFLEXFunctionType.PROCESSCARDSWIPE:
                    _FunctionAbbreviation = "CARDSWIPE";
                    break;
                case MAGNEFLEXFunctionType.PROCESSMANUALCARD:
                    _FunctionAbbreviation = "MANUALCARD";
                    break;
                case MAGNEFLEXFunctionType.PROCESSEMVSRED:
                    _FunctionAbbreviation = "EMV";
                    break;
                case MAGNEFLEXFunctionType.PROCESSREFERENCEID:
                    _FunctionAbbreviation = "REFERENCEID";
                    break;
            }
            return _FunctionAbbreviation;
        }
        /// <summary>
        /// Returns the upper-case name of the eight listed transaction types, for example REFUND
        /// for TransactionType.REFUND. Any other value returns null, and keys built from it end
        /// with a bare underscore, such as DECRYPTANDFORWARD_URL_CARDSWIPE_.
        /// </summary>
        string GetTransactionType(TransactionType lpTransactionType)
        {
            string _TransactionType = null;
            switch (lpTransactionType)
            {
                case TransactionType.AUTHORIZE:
                    _TransactionType = "AUTHORIZE";
                    break;
                case TransactionType.CAPTURE:
                    _TransactionType = "CAPTURE";
                    break;
                case TransactionType.FORCE:
                    _TransactionType = "FORCE";
                    break;
                case TransactionType.REFUND:
                    _TransactionType = "REFUND";
                    break;
                case TransactionType.SALE:
                    _TransactionType = "SALE";
                    break;
                case TransactionType.VOID:
                    _TransactionType = "VOID";
                    break;
                case TransactionType.REJECT:
                    _TransactionType = "REJECT";
                    break;
                case TransactionType.TOKEN:
                    _TransactionType = "TOKEN";
                    break;
            }
            return _TransactionType;
        }
        /// <summary>
        /// Chooses a header file through settings and returns its whole text, or null when anything
        /// fails, including a missing key value or file; ProcessCustomHeaders turns that null into
        /// an empty header array. With a fallback indicator other than 00 it tries
        /// CUSTOM_HEADERS_{function}_FALLBACK_{indicator}_{type}, then
        /// CUSTOM_HEADERS_{function}_{type}; with 00 and a card type it tries
        /// CUSTOM_HEADERS_{function}_{card}_{type}; otherwise CUSTOM_HEADERS_{function}_{type}. If
        /// the chosen key is missing, DECRYPTANDFORWARD_CUSTOM_HEADERS names the file.
        /// </summary>
        string LoadCustomHeaders(string lpFallbackIndicator, string lpCardType, TransactionType lpTransactionType, MAGNEFLEXFunctionType lpFunctionType)
        {
            string _headers = null;

            m_MAGNEFLEXCommon.debugMessage("+ LoadCustomHeaders\n");

            try
            {
                string _Key = string.Empty;
                string _strCustomHeaderFileName = string.Empty;

                // Only the exact text 00 means no fallback. Any other non-null indicator,
                // including 0 or an empty string, is treated as a fallback code and placed in the
                // key, so an empty indicator on a SALE looks up ..._FALLBACK__SALE.
                if (lpFallbackIndicator != null)
                {
                    if (!lpFallbackIndicator.Equals("00"))
                    {
                        _Key = "DECRYPTANDFORWARD_CUSTOM_HEADERS_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + lpFallbackIndicator + "_" + GetTransactionType(lpTransactionType);
                        _strCustomHeaderFileName = System.Configuration.ConfigurationManager.AppSettings[_Key];
                        // An empty value counts as unset only for this fallback-specific key, so
                        // setting it to nothing falls through to the general function key. The
                        // fallback path here ends at CUSTOM_HEADERS_{function}_{type}, not at a
                        // _FALLBACK_{type} key as in the template lookup.
                        if (_strCustomHeaderFileName != null)
                        {
                            if (_strCustomHeaderFileName.Length == 0)
                            {
                                _Key = "DECRYPTANDFORWARD_CUSTOM_HEADERS_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                                _strCustomHeaderFileName = System.Configuration.ConfigurationManager.AppSettings[_Key];
                            }
                        }
                        else
                        {
                            _Key = "DECRYPTANDFORWARD_CUSTOM_HEADERS_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                            _strCustomHeaderFileName = System.Configuration.ConfigurationManager.AppSettings[_Key];
                        }
                    }
                    else
                    {
                        // With indicator 00 and a non-empty card type the key is
                        // CUSTOM_HEADERS_{function}_{card}_{type}. If that card-specific key is
                        // missing, the default header file is used directly; the card-free
                        // function key is not tried.
                        if(lpCardType !=null)
                        {
                            if (lpCardType.Length > 0)
                            {
                                _Key = "DECRYPTANDFORWARD_CUSTOM_HEADERS_" + GetFunctionAbbreviation(lpFunctionType) + "_" + lpCardType + "_" + GetTransactionType(lpTransactionType);
                            }
                            else
                            {
                                _Key = "DECRYPTANDFORWARD_CUSTOM_HEADERS_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                            }
                        }
                        else
                        {
                            _Key = "DECRYPTANDFORWARD_CUSTOM_HEADERS_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                        }
                        _strCustomHeaderFileName = System.Configuration.ConfigurationManager.AppSettings[_Key];
                    }
                }
                else
                {
                    // A null indicator ignores the card type for headers. The template, URL,
                    // field-mapping and decode lookups still use the card type when the indicator
                    // is null.
                    _Key = "DECRYPTANDFORWARD_CUSTOM_HEADERS_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                    _strCustomHeaderFileName = System.Configuration.ConfigurationManager.AppSettings[_Key];
                }

                // Only a missing key reaches the default. An empty value is passed on as a file
                // name, so the path becomes the bare directory, opening it throws, and the catch
                // below returns null.
                if (_strCustomHeaderFileName != null)
                {
                    m_MAGNEFLEXCommon.debugMessage(": LoadCustomHeaders:" + _Key + "\n");
                }
                else
                {
                    _strCustomHeaderFileName = DECRYPTANDFORWARD_CUSTOM_HEADERS;
                    m_MAGNEFLEXCommon.debugMessage(": LoadCustomHeaders:" + DECRYPTANDFORWARD_CUSTOM_HEADERS + "\n");
                }

                // StreamReader detects the encoding from a byte order mark and otherwise reads
                // UTF-8; the text is returned verbatim, line endings included. Parsing into name
                // and value pairs happens later in ProcessCustomHeaders.
                using (StreamReader r = new StreamReader(m_MAGNEFLEXCommon.getAssemblyDirectory() + "\\" + _strCustomHeaderFileName))
                {
                    _headers = r.ReadToEnd();

                    m_MAGNEFLEXCommon.debugMessage(": LoadCustomHeaders:Loaded " + _headers.Length + " characters\n");
                    r.Close();
                }
            }
            catch (System.Exception)
            {
            }

            m_MAGNEFLEXCommon.debugMessage("- LoadCustomHeaders\n");
            return _headers;
        }
        /// <summary>
        /// Returns the processor API name upper-cased, with XML when the setting is missing or
        /// empty; json in the config becomes JSON. Only XML and JSON are acted on elsewhere: any
        /// other name loads templates as plain text, leaves template values unescaped and makes the
        /// reply dispatchers return the response unmapped.
        /// </summary>
        string GetProcessorAPI()
        {
            string _ProcessorAPI = "XML";

            if (DECRYPTANDFORWARD_PROCESSOR_API != null && DECRYPTANDFORWARD_PROCESSOR_API.Length > 0)
            {
                _ProcessorAPI = DECRYPTANDFORWARD_PROCESSOR_API;
            }

            return _ProcessorAPI.ToUpper();
        }
        /// <summary>
        /// Finds the request template file through settings and returns its content. The XML API
        /// parses the file and returns it re-serialized; any other API returns the raw text. Every
        /// failure, including a missing key, a missing file or invalid XML, is replaced by one
        /// fixed message, so callers cannot tell these causes apart.
        /// </summary>
        String LoadRequestTemplate(string lpFallbackIndicator, string CardType, MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType)
        {
            m_MAGNEFLEXCommon.debugMessage("+ LoadRequestTemplate\n");
            string _strTemplate = "";
            string _strConfiguredFileName = "";
            string _ProcessorAPI = GetProcessorAPI();

            string _strTemplateFileName = "";
            try
            {
                XmlDocument _xmlTemplate = new XmlDocument();
                string _strPath = m_MAGNEFLEXCommon.getAssemblyDirectory();

                // The fallback indicator is consulted only for EMV. For other functions a
                // non-empty card type selects TEMPLATE_{function}_{card}_{type}, otherwise
                // TEMPLATE_{function}_{type}; the card-swipe, manual-card and reference-ID callers
                // pass a null card type, so they always take the second form.
                if (lpFunctionType == MAGNEFLEXFunctionType.PROCESSEMVSRED)
                {
                    // As in the other lookups, only the exact string 00 means no fallback; a null
                    // indicator also skips the fallback keys but, unlike the header lookup, still
                    // lets the card type choose.
                    if (lpFallbackIndicator != null)
                    {
                        if (!lpFallbackIndicator.Equals("00"))
                        {
                            // For example, indicator "01" on a SALE tries
                            // DECRYPTANDFORWARD_TEMPLATE_EMV_FALLBACK_01_SALE, then
                            // DECRYPTANDFORWARD_TEMPLATE_EMV_FALLBACK_SALE.
                            _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + lpFallbackIndicator + "_" + GetTransactionType(lpTransactionType)];
                            // Both an absent and an empty fallback-specific value move on to the
                            // indicator-free fallback key; every other key in this method treats
                            // an empty value as a real file name.
                            if (_strConfiguredFileName != null)
                            {
                                if (_strConfiguredFileName.Length == 0)
                                {
                                    _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + GetTransactionType(lpTransactionType)];
                                }
                            }
                            else
                            {
                                _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + GetTransactionType(lpTransactionType)];
                            }
                        }
                        else
                        {
                            if (CardType != null)
                            {
                                if (CardType.Length > 0)
                                {
                                    _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + CardType + "_" + GetTransactionType(lpTransactionType)];
                                }
                                else
                                {
                                    _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                                }
                            }
                            else
                            {
                                _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                            }
                        }
                    }
                    else
                    {
                        // A null indicator is handled exactly like 00 here: the card type alone
                        // decides between the card-specific and the plain EMV key.
                        if (CardType != null)
                        {
                            if (CardType.Length > 0)
                            {
                                _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + CardType + "_" + GetTransactionType(lpTransactionType)];
                            }
                            else
                            {
                                _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                            }
                        }
                        else
                        {
                            _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                        }
                    }
                }
                else
                {
                    if (CardType != null)
                    {
                        if (CardType.Length > 0)
                        {
                            _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + CardType + "_" + GetTransactionType(lpTransactionType)];
                        }
                        else
                        {
                            _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                        }
                    }
                    else
                    {
                        _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                    }
                }


                // The last resort is TEMPLATE_{type}, shared by every function. A missing
                // card-specific or function key comes straight here, so a CARDSWIPE SALE with no
                // DECRYPTANDFORWARD_TEMPLATE_CARDSWIPE_SALE reads DECRYPTANDFORWARD_TEMPLATE_SALE.
                // An empty configured name is not null, so it is kept and the load fails on the
                // bare directory path.
                if (_strConfiguredFileName != null)
                {
                    _strTemplateFileName = _strConfiguredFileName;
                }
                else
                {
                    _strTemplateFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_TEMPLATE_" + GetTransactionType(lpTransactionType)];
                }
                m_MAGNEFLEXCommon.debugMessage(": LoadRequestTemplate:" + _strTemplateFileName + "\n");

                // XmlDocument.Load drops insignificant whitespace by default, so InnerXml is a
                // compacted copy of the file. The file must be well-formed XML as written,
                // placeholders included; a placeholder standing in for markup would make the load
                // fail before any value is filled.
                if (_ProcessorAPI.Equals("XML"))
                {
                    _xmlTemplate.Load(_strPath + "\\" + _strTemplateFileName);
                    _strTemplate = _xmlTemplate.InnerXml;
                }
                else
                {
                    // Non-XML templates, such as JSON bodies, are read as text with no parsing, so
                    // placeholders may appear anywhere in them, including outside string values.
                    try
                    {
                        using (StreamReader r = new StreamReader(_strPath + "\\" + _strTemplateFileName))
                        {
                            _strTemplate = r.ReadToEnd();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

            }
            catch (System.Exception)
            {
                // Every failure in this method, including one rethrown from the text read above,
                // ends here and becomes the same fixed message.
                m_MAGNEFLEXCommon.debugMessage("- LoadRequestTemplate\n");
                throw new System.Exception("Unable to Load Processor Template. Please check the config file for template location and ensure the templates exists");
            }


            m_MAGNEFLEXCommon.debugMessage("- LoadRequestTemplate\n");
            return _strTemplate;
        }
        /// <summary>
        /// Returns the canned reply used in demo mode. The file is named by
        /// DEMO_{function}_{type}_RESPONSE, else by DEMO_{type}_RESPONSE, and is loaded through
        /// XmlDocument for every processor API, so it must be well-formed XML and comes back
        /// re-serialized. Failures become the same fixed message that LoadRequestTemplate uses.
        /// </summary>
        String LoadDemoResponse(string lpFallbackIndicator, MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType)
        {
            m_MAGNEFLEXCommon.debugMessage("+ LoadDemoResponse\n");
            string _strTemplate = "";
            string _strConfiguredFileName = "";
            string _strTemplateFileName = "";
            try
            {
                XmlDocument _xmlTemplate = new XmlDocument();
                string _strPath = m_MAGNEFLEXCommon.getAssemblyDirectory();

                _strConfiguredFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_DEMO_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType) + "_RESPONSE"];
                // Unlike the template lookup, no card-type or fallback keys are tried. An empty
                // value for the specific key is kept rather than treated as unset, and the load
                // then fails on the directory path.
                if (_strConfiguredFileName != null)
                {
                    _strTemplateFileName = _strConfiguredFileName;
                }
                else
                {
                    _strTemplateFileName = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_DEMO_" + GetTransactionType(lpTransactionType) + "_RESPONSE"];
                }
                m_MAGNEFLEXCommon.debugMessage(": LoadDemoResponse:" + _strTemplateFileName + "\n");
                _xmlTemplate.Load(_strPath + "\\" + _strTemplateFileName);
                _strTemplate = _xmlTemplate.InnerXml;
            }
            catch (System.Exception)
            {
                m_MAGNEFLEXCommon.debugMessage("- LoadDemoResponse\n");
                throw new System.Exception("Unable to Load Processor Template. Please check the config file for template location and ensure the templates exists");
            }

            m_MAGNEFLEXCommon.debugMessage("- LoadDemoResponse\n");
            return _strTemplate;
        }

        /// <summary>
        /// Returns the URI placed in PayloadInfo. For EMV with an indicator other than 00 it tries
        /// URL_EMV_FALLBACK_{indicator}_{type}, then URL_EMV_FALLBACK_{type}; otherwise
        /// URL_EMV_{card}_{type} for a non-empty card type, else URL_EMV_{type}. Other functions
        /// use only URL_{function}_{type}. A missing value falls back to DECRYPTANDFORWARD_URL.
        /// </summary>
        String LoadProcessorURL(string lpFallbackIndicator, string lpCardType, MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType)
        {
            m_MAGNEFLEXCommon.debugMessage("+ LoadProcessorURL\n");
            string _strURL = DECRYPTANDFORWARD_URL;

            string _strTemp = null;
            try
            {
                if (lpFunctionType == MAGNEFLEXFunctionType.PROCESSEMVSRED)
                {
                    if (lpFallbackIndicator != null)
                    {
                        if (!lpFallbackIndicator.Equals("00"))
                        {
                            _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + lpFallbackIndicator + "_" + GetTransactionType(lpTransactionType)];
                            // An empty fallback-specific URL counts as unset and moves on to
                            // URL_EMV_FALLBACK_{type}; an empty value for that second key is kept.
                            if (_strTemp != null)
                            {
                                if (_strTemp.Length == 0)
                                {
                                    _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + GetTransactionType(lpTransactionType)];
                                }
                            }
                            else
                            {
                                _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + GetTransactionType(lpTransactionType)];
                            }
                        }
                        else
                        {
                            if (lpCardType != null)
                            {
                                if (lpCardType.Length > 0)
                                {
                                    _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_" + lpCardType + "_" + GetTransactionType(lpTransactionType)];
                                }
                                else
                                {
                                    _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                                }
                            }
                            else
                            {
                                _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                            }
                        }
                    }
                    else
                    {
                        if (lpCardType != null)
                        {
                            if (lpCardType.Length > 0)
                            {
                                _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_" + lpCardType + "_" + GetTransactionType(lpTransactionType)];
                            }
                            else
                            {
                                _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                            }
                        }
                        else
                        {
                            _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                        }
                    }
                }
                else
                {
                    // For non-EMV functions both the fallback indicator and the card type are
                    // ignored, unlike GetFieldMapping, where a card type applies to every
                    // function.
                    _strTemp = System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_URL_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType)];
                }

                // Only null selects the default; an empty configured URL is returned as the URI.
                _strURL = _strTemp != null ? _strTemp : DECRYPTANDFORWARD_URL;
            }
            catch (System.Exception)
            {
                throw new System.Exception("Unable to Load Processor URL. Please check the config file for url location and ensure the url existss=");
            }
            m_MAGNEFLEXCommon.debugMessage("- LoadProcessorURL:" + _strURL + "\n");
            return _strURL;
        }
        /// <summary>
        /// Returns the configured mapping for one reply field or option. The mappers use it as an
        /// XPath or JSONPath, or as literal text for keys such as TRANSACTIONSTATUS_SUCCESS. The
        /// specific key is FIELDMAP_{field}_{function}, extended by _FALLBACK_{indicator} or
        /// _{card}, then _{type}; if that is missing or empty, FIELDMAP_{field} is used, and null
        /// comes back when neither exists. Example: TRANSACTIONID for a CARDSWIPE SALE reads
        /// DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_TRANSACTIONID_CARDSWIPE_SALE, then
        /// DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_TRANSACTIONID.
        /// </summary>
        String GetFieldMapping(string lpFallbackIndicator, string lpCardType, string lpKey, MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType)
        {
            m_MAGNEFLEXCommon.debugMessage("+ GetFieldMapping:\n");
            string _strMapping = null;
            string _strConfigKey = null;
            string _strValue = null;
            string _strTemp = null;

            try
            {
                // The fallback chain here ends at FIELDMAP_{field}_{function}_FALLBACK_{type}, as
                // in the template lookup. The card type is used whether the indicator is null or
                // 00; only a non-00 indicator replaces it with the fallback keys.
                if (lpFallbackIndicator != null)
                {
                    if (!lpFallbackIndicator.Equals("00"))
                    {
                        _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey + "_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + lpFallbackIndicator + "_" + GetTransactionType(lpTransactionType);
                        _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                        if( _strTemp != null)
                        {
                            if(_strTemp.Length == 0)
                            {
                                _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey + "_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + GetTransactionType(lpTransactionType);
                                _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                            }
                        }
                        else
                        {
                            _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey + "_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + GetTransactionType(lpTransactionType);
                            _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                        }
                    }
                    else
                    {
                        if (lpCardType != null)
                        {
                            if (lpCardType.Length > 0)
                            {
                                _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey + "_" + GetFunctionAbbreviation(lpFunctionType) + "_" + lpCardType + "_" + GetTransactionType(lpTransactionType);
                            }
                            else
                            {
                                _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey + "_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                            }
                        }
                        else
                        {
                            _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey + "_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                        }
                        _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                    }
                }
                else
                {
                    if (lpCardType != null)
                    {
                        if (lpCardType.Length > 0)
                        {
                            _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey + "_" + GetFunctionAbbreviation(lpFunctionType) + "_" + lpCardType + "_" + GetTransactionType(lpTransactionType);
                        }
                        else
                        {
                            _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey + "_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                        }
                    }
                    else
                    {
                        _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey + "_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                    }
                    _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                }

                m_MAGNEFLEXCommon.debugMessage(": GetFieldMapping:" + _strConfigKey + "\n");

                // Unlike the other lookups, an empty specific value is treated as unset here, so
                // an empty override cannot blank out a general mapping; it falls through to
                // FIELDMAP_{field}.
                if (_strTemp != null && _strTemp.Length > 0)
                {
                    _strValue = _strTemp;
                }
                _strValue = _strValue != null ? _strValue : System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_" + lpKey];

                _strMapping = _strValue;
            }
            catch(System.Exception)
            {
                m_MAGNEFLEXCommon.debugMessage("- GetFieldMapping:\n");
                // The message names the specific key that was being read, which helps find the
                // setting at fault in the configuration file.
                throw new System.Exception("Unable to Read Field Mapping for " + _strConfigKey + ". Please check the config file");
            }

            m_MAGNEFLEXCommon.debugMessage("- GetFieldMapping:" + _strMapping +"\n");
            return _strMapping;
        }
        /// <summary>
        /// Returns the HTML-decode option for a reply. A non-00 indicator tries
        /// RESPONSE_HTMLDECODE_{function}_FALLBACK_{indicator}_{type}, then
        /// RESPONSE_HTMLDECODE_{function}_{type}; otherwise the card-specific or plain function key
        /// is used, and a missing value falls back to
        /// DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE. Callers treat only a case-insensitive
        /// TRUE as yes, so an empty specific value counts as no.
        /// </summary>
        String GetHtmlDecode(string lpFallbackIndicator, string lpCardType, MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType)
        {
            m_MAGNEFLEXCommon.debugMessage("+ GetHtmlDecode:\n");
            string _strMapping = null;
            string _strConfigKey = null;
            string _strValue = null;
            string _strTemp = null;
            try
            {
                // Unlike GetFieldMapping and the template lookup, the fallback path here drops
                // back to the non-fallback function key rather than to a _FALLBACK_{type} key.
                if (lpFallbackIndicator != null)
                {
                    if (!lpFallbackIndicator.Equals("00"))
                    {
                        _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE_" + GetFunctionAbbreviation(lpFunctionType) + "_FALLBACK_" + lpFallbackIndicator + "_" + GetTransactionType(lpTransactionType);
                        _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                        if (_strTemp != null)
                        {
                            if (_strTemp.Length == 0)
                            {
                                _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                                _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                            }
                        }
                        else
                        {
                            _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                            _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                        }
                    }
                    else
                    {
                        if (lpCardType != null)
                        {
                            if (lpCardType.Length > 0)
                            {
                                _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + lpCardType + "_" + GetTransactionType(lpTransactionType);
                            }
                            else
                            {
                                _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                            }
                        }
                        else
                        {
                            _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                        }
                        _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                    }
                }
                else
                {
                    if (lpCardType != null)
                    {
                        if (lpCardType.Length > 0)
                        {
                            _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + lpCardType + "_" + GetTransactionType(lpTransactionType);
                        }
                        else
                        {
                            _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                        }
                    }
                    else
                    {
                        _strConfigKey = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE_" + GetFunctionAbbreviation(lpFunctionType) + "_" + GetTransactionType(lpTransactionType);
                    }
                    _strTemp = System.Configuration.ConfigurationManager.AppSettings[_strConfigKey];
                }

                m_MAGNEFLEXCommon.debugMessage(": GetHtmlDecode:Key=" + _strConfigKey + "\n");

                // Only null moves on to the general key; an empty specific value is returned as it
                // is.
                _strValue = _strTemp != null ? _strTemp : System.Configuration.ConfigurationManager.AppSettings["DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE"];
                _strMapping = _strValue;

                m_MAGNEFLEXCommon.debugMessage(": GetHtmlDecode:Value=" + _strTemp + "\n");
            }
            catch (System.Exception)
            {
                m_MAGNEFLEXCommon.debugMessage("- GetResponseDecode:\n");
                throw new System.Exception("Unable to Read HtmlDecode for " + _strConfigKey + ". Please check the config file");
            }

            m_MAGNEFLEXCommon.debugMessage("- GetHtmlDecode:\n");
            return _strMapping;
        }

        /// <summary>
        /// Copies mapped fields from an XML reply into lpResponse's TransactionOutput and returns
        /// lpResponse. Each field's XPath comes from GetFieldMapping with no fallback indicator or
        /// card type; a field with no mapping, or whose node is found nowhere, keeps its previous
        /// value. Any parse or XPath failure is rethrown with the last mapping tried, which points
        /// to the field being read.
        /// </summary>
        ProcessCardSwipeResponse ProcessCardSwipeResponseXML(MAGNEFLEXFunctionType lpFunctionType, MAGNEFLEX.Core.TransactionType lpTransactionType, ProcessCardSwipeResponse lpResponse, string lpProcessorResponse)
        {
            ProcessCardSwipeResponse _result = lpResponse;

            m_MAGNEFLEXCommon.debugMessage("+ ProcessCardSwipeResponseXML\n");
            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML:+ Response\n");
            m_MAGNEFLEXCommon.debugMessage(lpProcessorResponse);
            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML:- Response\n");

            string _strKey = null;
            try
            {
                XmlNode _xmlNodeResult = null;
                // XmlResolver is null on both documents, so neither parse fetches external DTDs or
                // entities that the reply may name.
                XmlDocument _xmlProcessorResponse = new XmlDocument { XmlResolver = null };
                XmlDocument _xmlCDATAResponse = new XmlDocument { XmlResolver = null };

                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML:+ Cleanup\n");
                // Cleanup runs before parsing; the raw lpProcessorResponse, not the cleaned text,
                // is what ends up in the ProcessorResponse detail.
                string _tempResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(lpProcessorResponse, GetProcessorAPI());
                m_MAGNEFLEXCommon.debugMessage(_tempResponse);
                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML:- Cleanup\n");

                m_MAGNEFLEXCommon.debugMessage(":ProcessCardSwipeResponseXML: Loading XML\n");
                _xmlProcessorResponse.LoadXml(_tempResponse);

                // The CDATA test is a case-insensitive text search over the whole cleaned reply,
                // so any occurrence of the word triggers the PAYLOAD step. The PAYLOAD node's
                // InnerText is cleaned and parsed as a second document that later fields fall back
                // to; if the mapping or node is missing, that document stays empty and only the
                // outer reply is searched. Payload text that is not XML makes the whole mapping
                // fail.
                if (_tempResponse.ToUpper().IndexOf("CDATA") >= 0)
                {
                    m_MAGNEFLEXCommon.debugMessage(":ProcessCardSwipeResponseXML: CDATA Found\n");
                    _strKey = GetFieldMapping(null, null, "PAYLOAD", lpFunctionType, lpTransactionType);
                    if (_strKey != null)
                    {
                        _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML:+ Cleanup\n");
                            string _tempCDATAResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(_xmlNodeResult.InnerText, GetProcessorAPI());
                            m_MAGNEFLEXCommon.debugMessage(_tempCDATAResponse);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML:- Cleanup\n");
                            _xmlCDATAResponse.LoadXml(_tempCDATAResponse);
                        }
                    }
                    else
                    {
                        m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML:- PAYLOAD NOT FOUND\n");
                    }
                }

                // Each field is looked up in the outer reply first and only then in the payload.
                // The outer query starts at the document node and the payload query at its root
                // element, so a relative path such as Result/Code matches a root named Result in
                // the outer reply but a Result child of the root in the payload; paths starting
                // with a slash behave the same in both.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONID", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionID = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionID = _xmlNodeResult.InnerText;
                        }
                    }
                }

                // This is the only field here whose payload lookup also needs the payload root to
                // be non-empty; IsEmpty is true only for a root written as a single self-closing
                // tag, such as <R/>.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionMessage = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null && !_xmlCDATAResponse.DocumentElement.IsEmpty)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionMessage = _xmlNodeResult.InnerText;
                        }
                    }
                }

                // MSG2 is appended in brackets to whatever MSG1 left: Approved followed by 00
                // gives Approved[00]. If the message is still null at this point, concatenation
                // treats it as empty and the result is [00].
                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionMessage += "[" + _xmlNodeResult.InnerText + "]";
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionMessage += "[" + _xmlNodeResult.InnerText + "]";
                        }
                    }
                }


                // Decimal.TryParse uses the current culture's number format. With a culture whose
                // decimal separator is a point, 12.34 gives 12.34m; text that does not parse
                // leaves AuthorizedAmount unchanged instead of failing the mapping.
                _strKey = GetFieldMapping(null, null, "AUTHORIZEDAMOUNT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        decimal _temp = 0;
                        if (Decimal.TryParse(_xmlNodeResult.InnerText, out _temp))
                        {
                            _result.TransactionOutput.AuthorizedAmount = _temp;
                        }
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            decimal _temp = 0;
                            if (Decimal.TryParse(_xmlNodeResult.InnerText, out _temp))
                            {
                                _result.TransactionOutput.AuthorizedAmount = _temp;
                            }
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "CVVRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.CVVResult = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.CVVResult = _xmlNodeResult.InnerText;
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "AVSRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.AVSResult = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.AVSResult = _xmlNodeResult.InnerText;
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "AUTHCODE", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.AuthCode = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.AuthCode = _xmlNodeResult.InnerText;
                        }
                    }
                }

                // Approval is decided here and the flag is only ever set to true, never cleared.
                // With a TRANSACTIONSTATUS_FIELD_SEPARATOR mapping and a success value containing
                // it, the success value is split into a list of codes; otherwise the status must
                // equal the success value exactly. Example: separator |, success 00|10|11 and
                // status 10 give approved; status 05, or no success mapping at all, leaves the
                // flag untouched.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONSTATUS", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;

                        m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                        // The separator and success values are fetched through GetFieldMapping
                        // like any other field but used as literal text, not as paths.
                        string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                        m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                        if (_fieldSeparator != null)
                        {
                            string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");
                            if (_successValue != null)
                            {
                                // IndexOf needs the whole separator string to occur, while Split
                                // breaks at each of its characters: a separator ,; requires the
                                // pair ,; somewhere in the success value, but the value is then
                                // also split at every lone comma or semicolon.
                                if (_successValue.IndexOf(_fieldSeparator) > -1)
                                {
                                    string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                    if (_arrValues != null && _arrValues.Length > 0)
                                    {
                                        for(int i=0;i < _arrValues.Length;i++)
                                        {
                                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML: Compare [" + _arrValues[i] + "]=["   + _result.TransactionOutput.TransactionStatus + "]" + _successValue  + "\n");
                                            // Comparison is ordinal and case-sensitive with no
                                            // trimming, so 00 does not match 00 followed by a
                                            // space; the first match ends the loop.
                                            if(_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                            {
                                                _result.TransactionOutput.IsTransactionApproved = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when the success value holds a single code: the
                                    // status is set again from the same node and compared with a
                                    // fresh lookup of the same success mapping.
                                    _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                    if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                    {
                                        _result.TransactionOutput.IsTransactionApproved = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                            // With no separator mapping the status is compared with the success
                            // mapping directly; a null success mapping never matches, so the
                            // transaction stays unapproved.
                            if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                            {
                                _result.TransactionOutput.IsTransactionApproved = true;
                            }
                        }
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        // When the status node is only in the payload, the same separator and
                        // success rules are applied to the payload node's text.
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;

                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                            string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                            if (_fieldSeparator != null)
                            {
                                string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseXML: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");
                                if (_successValue != null)
                                {

                                    if (_successValue.IndexOf(_fieldSeparator) > -1)
                                    {
                                        string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                        if (_arrValues != null && _arrValues.Length > 0)
                                        {
                                            for (int i = 0; i < _arrValues.Length; i++)
                                            {
                                                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse: Compare [" + _arrValues[i] + "]=[" + _result.TransactionOutput.TransactionStatus + "]" + _successValue + "\n");
                                                if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                                {
                                                    _result.TransactionOutput.IsTransactionApproved = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                        if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                        {
                                            _result.TransactionOutput.IsTransactionApproved = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                {
                                    _result.TransactionOutput.IsTransactionApproved = true;
                                }
                            }
                        }
                    }
                }

                // TransactionOutputDetails is replaced, not extended, with one ProcessorResponse
                // entry holding the reply as received, before cleanup or HTML decoding done here.
                List<KeyValuePair<string, string>> _details = new List<KeyValuePair<string, string>>();
                _details.Add(new KeyValuePair<string, string>("ProcessorResponse", lpProcessorResponse));
                _result.TransactionOutput.TransactionOutputDetails = _details.ToArray();
            }
            catch (System.Exception)
            {
                // The message carries the last mapping path tried in brackets, or only a full stop
                // when no mapping had been read yet, for example when the outer reply itself
                // failed to parse.
                m_MAGNEFLEXCommon.debugMessage("- ProcessCardSwipeResponseXML:Unable to Load Processor Response" + (_strKey != null ? "[" + _strKey + "]." : ".") + " Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response" + (_strKey != null ? "[" + _strKey + "]." : ".") + "Please check the data format Or the Key Mapping.");
            }
            m_MAGNEFLEXCommon.debugMessage("- ProcessCardSwipeResponseXML\n");

            return _result;
        }
        /// <summary>
        /// JSON counterpart of the XML card-swipe mapper. The cleaned reply must be a JSON object,
        /// each mapping is a JSONPath for SelectToken, and there is no CDATA or payload step. A
        /// token's ToString gives the bare text for string values and formatted JSON for objects
        /// and arrays, so a path pointing at an object stores JSON text in the field.
        /// </summary>
        ProcessCardSwipeResponse ProcessCardSwipeResponseJSON(MAGNEFLEXFunctionType lpFunctionType, MAGNEFLEX.Core.TransactionType lpTransactionType, ProcessCardSwipeResponse lpResponse, string lpProcessorResponse)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessCardSwipeResponseJSON\n");
            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseJSON:+ Response\n");
            m_MAGNEFLEXCommon.debugMessage(lpProcessorResponse);
            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseJSON:- Response\n");

            ProcessCardSwipeResponse _result = lpResponse;

            string _strKey = null;
            try
            {
                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseJSON:+ Cleanup\n");
                string _tempResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(lpProcessorResponse, GetProcessorAPI());
                m_MAGNEFLEXCommon.debugMessage(_tempResponse);
                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseJSON:- Cleanup\n");
                m_MAGNEFLEXCommon.debugMessage(":ProcessCardSwipeResponse: Loading JSON\n");



                // ReadFrom returns an array or scalar token when the top-level value is not an
                // object; the cast then throws InvalidCastException, which the catch below reports
                // as a data-format error.
                Newtonsoft.Json.JsonTextReader _reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(_tempResponse));
                Newtonsoft.Json.Linq.JObject _jsonProcessorResponse = (Newtonsoft.Json.Linq.JObject)(Newtonsoft.Json.Linq.JToken.ReadFrom(_reader));

                _strKey = GetFieldMapping(null, null, "TRANSACTIONID", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    // SelectToken returns null when the path matches nothing, so an unmapped or
                    // absent field keeps its previous value rather than being cleared.
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionID = _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionMessage = _jsonToken.ToString();
                    }
                }

                // The second message is appended in brackets to the first, as in the XML mapper; a
                // reply with only MSG2 gives a message such as [Declined].
                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionMessage += "[" + _jsonToken.ToString() + "]";
                    }
                }

                // The token's text goes through Decimal.TryParse with the current culture; a
                // failed parse leaves the amount set earlier untouched.
                _strKey = GetFieldMapping(null, null, "AUTHORIZEDAMOUNT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        decimal _temp = 0;
                        if (Decimal.TryParse(_jsonToken.ToString(), out _temp))
                        {
                            _result.TransactionOutput.AuthorizedAmount = _temp;
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "CVVRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.CVVResult += _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "AVSRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.AVSResult = _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "AUTHCODE", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.AuthCode = _jsonToken.ToString();
                    }
                }


                // Approval follows the same separator and success rules as the XML mapper, applied
                // to the token text, and again only sets the flag to true.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONSTATUS", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();

                        m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseJSON:: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                        string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                        m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseJSON:: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                        if (_fieldSeparator != null)
                        {
                            string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponseJSON: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");

                            if (_successValue != null)
                            {
                                // The whole separator string must occur in the success value
                                // before it is split at each separator character.
                                if (_successValue.IndexOf(_fieldSeparator) > -1)
                                {
                                    string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                    if (_arrValues != null && _arrValues.Length > 0)
                                    {
                                        for (int i = 0; i < _arrValues.Length; i++)
                                        {
                                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse: Compare [" + _arrValues[i] + "]=[" + _result.TransactionOutput.TransactionStatus + "]" + _successValue + "\n");
                                            if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                            {
                                                _result.TransactionOutput.IsTransactionApproved = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();
                                    if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                    {
                                        _result.TransactionOutput.IsTransactionApproved = true;
                                    }

                                }
                            }
                        }
                        else
                        {
                            _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();
                            if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                            {
                                _result.TransactionOutput.IsTransactionApproved = true;
                            }
                        }
                    }
                }

                _reader.Close();

                // The details array is replaced with one ProcessorResponse entry holding the
                // uncleaned reply text.
                List<KeyValuePair<string, string>> _details = new List<KeyValuePair<string, string>>();
                _details.Add(new KeyValuePair<string, string>("ProcessorResponse", lpProcessorResponse));
                _result.TransactionOutput.TransactionOutputDetails = _details.ToArray();
            }
            catch (System.Exception _ex)
            {
                // Unlike the XML mapper, this message carries the exception's own text, such as a
                // JSON reader error with its position, rather than the mapping key.
                m_MAGNEFLEXCommon.debugMessage("- ProcessCardSwipeResponse:Unable to Load Processor Response[" + _ex.Message + "] Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response:[" + _ex.Message + "]Please check the data format Or the Key Mapping.");
            }

            m_MAGNEFLEXCommon.debugMessage("- ProcessCardSwipeResponseJSON\n");

            return _result;
        }
        /// <summary>
        /// Chooses the XML or JSON mapper from the processor API setting. For any other API value
        /// it returns lpResponse unchanged.
        /// </summary>
        ProcessCardSwipeResponse ProcessCardSwipeResponse(MAGNEFLEXFunctionType lpFunctionType, MAGNEFLEX.Core.TransactionType lpTransactionType, ProcessCardSwipeResponse lpResponse, string lpProcessorResponse)
        {
            ProcessCardSwipeResponse _result = lpResponse;

            m_MAGNEFLEXCommon.debugMessage("+ ProcessCardSwipeResponse\n");
            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse:+ Response\n");
            m_MAGNEFLEXCommon.debugMessage(lpProcessorResponse);
            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse:- Response\n");
            try
            {
                // The API name is read on every call, so which mapper runs depends on the setting
                // at call time.
                string _ProcessorAPI = GetProcessorAPI();
                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse:ProcessorAPI:" + _ProcessorAPI + "\n");

                // Both mappers get the raw reply and clean it themselves; for any other API name
                // lpResponse comes back unchanged.
                if (_ProcessorAPI.Equals("XML"))
                {
                    _result = ProcessCardSwipeResponseXML(lpFunctionType, lpTransactionType, lpResponse, lpProcessorResponse);
                }
                else if(_ProcessorAPI.Equals("JSON"))
                {
                    _result = ProcessCardSwipeResponseJSON(lpFunctionType, lpTransactionType, lpResponse, lpProcessorResponse);
                }
            }
            catch (System.Exception _ex)
            {
                // Mapper exceptions are wrapped a second time here, so the final message nests the
                // mapper's text inside this one's brackets.
                m_MAGNEFLEXCommon.debugMessage("- ProcessCardSwipeResponse:Unable to Load Processor Response[" + _ex.Message + "]. Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response[" + _ex.Message + "].Please check the data format Or the Key Mapping.");

            }
            m_MAGNEFLEXCommon.debugMessage("- ProcessCardSwipeResponse\n");

            return _result;
        }
        /// <summary>
        /// JSON mapping for manual-card replies, writing into a ProcessManualCardResponse; fields,
        /// field order and approval rules match the card-swipe JSON mapper, and mappings are read
        /// without fallback indicator or card type.
        /// </summary>
        ProcessManualCardResponse ProcessManualCardResponseJSON(MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType, ProcessManualCardResponse lpResponse, string lpProcessorResponse)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessManualCardResponseJSON\n");
            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponseJSON:+ Response\n");
            m_MAGNEFLEXCommon.debugMessage(lpProcessorResponse);
            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponseJSON:- Response\n");

            ProcessManualCardResponse _result = lpResponse;

            string _strKey = null;
            try
            {
                m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponseJSON:+ Cleanup\n");
                // The cleaned text is what gets parsed; the original text is kept for the
                // ProcessorResponse detail.
                string _tempResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(lpProcessorResponse, GetProcessorAPI());
                m_MAGNEFLEXCommon.debugMessage(_tempResponse);
                m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponseJSON:- Cleanup\n");
                m_MAGNEFLEXCommon.debugMessage(":ProcessManualCardResponseJSON: Loading JSON\n");
                // A top-level JSON array or scalar fails the cast to JObject and is reported
                // through the catch below.
                Newtonsoft.Json.JsonTextReader _reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(_tempResponse));
                Newtonsoft.Json.Linq.JObject _jsonProcessorResponse = (Newtonsoft.Json.Linq.JObject)(Newtonsoft.Json.Linq.JToken.ReadFrom(_reader));

                // Missing paths leave fields as they were; only tokens that exist overwrite them.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONID", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionID = _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionMessage = _jsonToken.ToString();
                    }
                }

                // Appends the second message in brackets after whatever the first message set.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionMessage += "[" + _jsonToken.ToString() + "]";
                    }
                }

                // Amount text is parsed with the current culture; unparseable text keeps the prior
                // amount.
                _strKey = GetFieldMapping(null, null, "AUTHORIZEDAMOUNT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        decimal _temp = 0;
                        if (Decimal.TryParse(_jsonToken.ToString(), out _temp))
                        {
                            _result.TransactionOutput.AuthorizedAmount = _temp;
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "CVVRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.CVVResult += _jsonToken.ToString();

                    }
                }

                _strKey = GetFieldMapping(null, null, "AVSRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.AVSResult = _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "AUTHCODE", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.AuthCode = _jsonToken.ToString();
                    }
                }


                // Same approval rules as the other mappers: list match when the success value
                // contains the separator, otherwise an exact match against the single success
                // value.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONSTATUS", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();

                        m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponseJSON:: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                        string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                        m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponseJSON:: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                        if (_fieldSeparator != null)
                        {
                            string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponseJSON: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");

                            if (_successValue != null)
                            {
                                if (_successValue.IndexOf(_fieldSeparator) > -1)
                                {
                                    string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                    if (_arrValues != null && _arrValues.Length > 0)
                                    {
                                        for (int i = 0; i < _arrValues.Length; i++)
                                        {
                                            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponseJSON: Compare [" + _arrValues[i] + "]=[" + _result.TransactionOutput.TransactionStatus + "]" + _successValue + "\n");
                                            if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                            {
                                                _result.TransactionOutput.IsTransactionApproved = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();
                                    if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                    {
                                        _result.TransactionOutput.IsTransactionApproved = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();
                            if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                            {
                                _result.TransactionOutput.IsTransactionApproved = true;
                            }
                        }
                    }
                }

                _reader.Close();

                // Replaces the details with a single ProcessorResponse entry holding the reply as
                // received.
                List<KeyValuePair<string, string>> _details = new List<KeyValuePair<string, string>>();
                _details.Add(new KeyValuePair<string, string>("ProcessorResponse", lpProcessorResponse));
                _result.TransactionOutput.TransactionOutputDetails = _details.ToArray();
            }
            catch (System.Exception _ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- ProcessManualCardResponseJSON:Unable to Load Processor Response[" + _ex.Message + "] Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response:[" + _ex.Message + "]Please check the data format Or the Key Mapping.");
            }

            m_MAGNEFLEXCommon.debugMessage("- ProcessCardSwipeResponseJSON\n");

            return _result;
        }
        /// <summary>
        /// Dispatches on the processor API like the card-swipe dispatcher; any API other than XML
        /// or JSON returns lpResponse untouched.
        /// </summary>
        ProcessManualCardResponse ProcessManualCardResponse(MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType, ProcessManualCardResponse lpResponse, string lpProcessorResponse)
        {
            ProcessManualCardResponse _result = lpResponse;

            m_MAGNEFLEXCommon.debugMessage("+ ProcessManualCardResponse\n");
            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse:+ Response\n");
            m_MAGNEFLEXCommon.debugMessage(lpProcessorResponse);
            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse:- Response\n");
            try
            {
                string _ProcessorAPI = GetProcessorAPI();
                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse:ProcessorAPI:" + _ProcessorAPI + "\n");

                // Both mappers are given the raw reply; each runs cleanup itself before parsing.
                if (_ProcessorAPI.Equals("XML"))
                {
                    _result = ProcessManualCardResponseXML(lpFunctionType, lpTransactionType, lpResponse, lpProcessorResponse);
                }
                else if (_ProcessorAPI.Equals("JSON"))
                {
                    _result = ProcessManualCardResponseJSON(lpFunctionType, lpTransactionType, lpResponse, lpProcessorResponse);
                }
            }
            catch (System.Exception _ex)
            {
                // Wraps the mapper's message again, so the text nests one set of brackets inside
                // another.
                m_MAGNEFLEXCommon.debugMessage("- ProcessManualCardResponse:Unable to Load Processor Response[" + _ex.Message + "]. Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response[" + _ex.Message + "].Please check the data format Or the Key Mapping.");

            }
            m_MAGNEFLEXCommon.debugMessage("- ProcessManualCardResponse\n");

            return _result;
        }
        /// <summary>
        /// XML mapping for manual-card replies, with the same CDATA payload step and
        /// outer-then-payload lookup as the card-swipe mapper. Only the field order differs,
        /// AUTHORIZEDAMOUNT being read first, which changes which key the error message names when
        /// a later field fails.
        /// </summary>
        ProcessManualCardResponse ProcessManualCardResponseXML(MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType, ProcessManualCardResponse lpResponse, string lpProcessorResponse)
        {
            ProcessManualCardResponse _result = lpResponse;

            m_MAGNEFLEXCommon.debugMessage("+ ProcessManualCardResponse\n");
            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse:+ Response\n");
            m_MAGNEFLEXCommon.debugMessage(lpProcessorResponse);
            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse:- Response\n");

            string _strKey = null;
            try
            {
                XmlNode _xmlNodeResult = null;
                XmlDocument _xmlProcessorResponse = new XmlDocument { XmlResolver = null };
                XmlDocument _xmlCDATAResponse = new XmlDocument { XmlResolver = null };

                m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse:+ Cleanup\n");
                // The cleaned reply is parsed; the raw one is kept for the ProcessorResponse
                // detail.
                string _tempResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(lpProcessorResponse, GetProcessorAPI());
                m_MAGNEFLEXCommon.debugMessage(_tempResponse);
                m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse:- Cleanup\n");
                m_MAGNEFLEXCommon.debugMessage(":ProcessManualCardResponse:" + _tempResponse + "\n");
                m_MAGNEFLEXCommon.debugMessage(":ProcessManualCardResponse: Loading XML\n");
                // Parsing the outer reply comes before the CDATA test, so a reply that is not XML
                // fails here even if it contains a payload.
                _xmlProcessorResponse.LoadXml(_tempResponse);
                // Any occurrence of the word CDATA, in any letter case, triggers the payload step;
                // its content is cleaned and parsed as the fallback document for the fields below.
                if (_tempResponse.ToUpper().IndexOf("CDATA") >= 0)
                {
                    m_MAGNEFLEXCommon.debugMessage(":ProcessManualCardResponse: CDATA Found\n");
                    _strKey = GetFieldMapping(null, null, "PAYLOAD", lpFunctionType, lpTransactionType);
                    if (_strKey != null)
                    {
                        _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse:+ Cleanup\n");
                            string _tempCDATAResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(_xmlNodeResult.InnerText, GetProcessorAPI());
                            m_MAGNEFLEXCommon.debugMessage(_tempCDATAResponse);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse:- Cleanup\n");
                            _xmlCDATAResponse.LoadXml(_tempCDATAResponse);
                        }
                    }
                    else
                    {
                        m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse:- PAYLOAD NOT FOUND\n");
                    }

                }

                // The amount is parsed with the current culture; a node with unparseable text
                // keeps the previous amount.
                _strKey = GetFieldMapping(null, null, "AUTHORIZEDAMOUNT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        decimal _temp = 0;
                        if (Decimal.TryParse(_xmlNodeResult.InnerText, out _temp))
                        {
                            _result.TransactionOutput.AuthorizedAmount = _temp;
                        }
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            decimal _temp = 0;
                            if (Decimal.TryParse(_xmlNodeResult.InnerText, out _temp))
                            {
                                _result.TransactionOutput.AuthorizedAmount = _temp;
                            }
                        }
                    }
                }

                // Outer reply first, payload second; relative paths are evaluated from the
                // document node in the outer reply and from the root element in the payload.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONID", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionID = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionID = _xmlNodeResult.InnerText;
                        }
                    }
                }

                // As in the card-swipe mapper, the payload lookup for MSG1 also requires a root
                // element that is not a self-closing empty tag.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionMessage = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null && !_xmlCDATAResponse.DocumentElement.IsEmpty)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionMessage = _xmlNodeResult.InnerText;
                        }
                    }
                }

                // Appends the second message in brackets; a null first message is treated as
                // empty.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionMessage += "[" + _xmlNodeResult.InnerText + "]";
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionMessage += "[" + _xmlNodeResult.InnerText + "]";
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "CVVRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.CVVResult = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.CVVResult = _xmlNodeResult.InnerText;
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "AUTHCODE", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.AuthCode = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.AuthCode = _xmlNodeResult.InnerText;
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "AVSRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.AVSResult = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.AVSResult = _xmlNodeResult.InnerText;
                        }
                    }
                }

                // Approval rules match the card-swipe mapper and only ever set the flag to true.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONSTATUS", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;

                        m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                        string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                        m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                        if (_fieldSeparator != null)
                        {
                            string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");
                            if (_successValue != null)
                            {
                                if (_successValue.IndexOf(_fieldSeparator) > -1)
                                {
                                    string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                    if (_arrValues != null && _arrValues.Length > 0)
                                    {
                                        for (int i = 0; i < _arrValues.Length; i++)
                                        {
                                            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse: Compare [" + _arrValues[i] + "]=[" + _result.TransactionOutput.TransactionStatus + "]" + _successValue + "\n");
                                            if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                            {
                                                _result.TransactionOutput.IsTransactionApproved = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                    if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                    {
                                        _result.TransactionOutput.IsTransactionApproved = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                            if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                            {
                                _result.TransactionOutput.IsTransactionApproved = true;
                            }
                        }
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;

                            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                            string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                            if (_fieldSeparator != null)
                            {
                                string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                                m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");
                                if (_successValue != null)
                                {

                                    if (_successValue.IndexOf(_fieldSeparator) > -1)
                                    {
                                        string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                        if (_arrValues != null && _arrValues.Length > 0)
                                        {
                                            for (int i = 0; i < _arrValues.Length; i++)
                                            {
                                                m_MAGNEFLEXCommon.debugMessage(": ProcessManualCardResponse: Compare [" + _arrValues[i] + "]=[" + _result.TransactionOutput.TransactionStatus + "]" + _successValue + "\n");
                                                if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                                {
                                                    _result.TransactionOutput.IsTransactionApproved = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                        if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                        {
                                            _result.TransactionOutput.IsTransactionApproved = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                {
                                    _result.TransactionOutput.IsTransactionApproved = true;
                                }
                            }
                        }
                    }
                }

                // Replaces the details with the single ProcessorResponse entry holding the
                // uncleaned reply.
                List<KeyValuePair<string, string>> _details = new List<KeyValuePair<string, string>>();
                _details.Add(new KeyValuePair<string, string>("ProcessorResponse", lpProcessorResponse));
                _result.TransactionOutput.TransactionOutputDetails = _details.ToArray();
            }
            catch (System.Exception)
            {
                // The message names the last mapping path read, or has only a full stop when the
                // failure came before any mapping.
                m_MAGNEFLEXCommon.debugMessage("- ProcessManualCardResponse:Unable to Load Processor Response" + (_strKey != null ? "[" + _strKey + "]." : ".") + " Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response" + (_strKey != null ? "[" + _strKey + "]." : ".") + "Please check the data format Or the Key Mapping.");
            }
            m_MAGNEFLEXCommon.debugMessage("- ProcessManualCardResponse\n");

            return _result;
        }
        /// <summary>
        /// Chooses the reference-ID mapper by processor API. For an unrecognized API it returns
        /// lpResponse unchanged.
        /// </summary>
        ProcessReferenceIDResponse ProcessReferenceIDResponse(MAGNEFLEXFunctionType lpFunctionType, MAGNEFLEX.Core.TransactionType lpTransactionType, ProcessReferenceIDResponse lpResponse, string lpProcessorResponse)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessReferenceIDResponse:\n");
            m_MAGNEFLEXCommon.debugMessage(":ProcessReferenceIDResponse:Response:" + lpProcessorResponse + "\n");
            ProcessReferenceIDResponse _response = lpResponse;
            try
            {
                string _ProcessorAPI = GetProcessorAPI();
                m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponse:ProcessorAPI:" + _ProcessorAPI + "\n");

                // ProcessReferenceID always passes PROCESSREFERENCEID, so mappings resolve to
                // FIELDMAP_{field}_REFERENCEID_{type}, then FIELDMAP_{field}.
                if (_ProcessorAPI.Equals("XML"))
                {
                    _response = ProcessReferenceIDResponseXML(lpFunctionType, lpTransactionType, lpResponse, lpProcessorResponse);
                }
                else if (_ProcessorAPI.Equals("JSON"))
                {
                    _response = ProcessReferenceIDResponseJSON(lpFunctionType, lpTransactionType, lpResponse, lpProcessorResponse);
                }
            }
            catch (System.Exception _ex)
            {
                // The mapper's message is nested inside this wrapper's brackets.
                m_MAGNEFLEXCommon.debugMessage("- ProcessReferenceIDResponse:Unable to Load Processor Response[" + _ex.Message + "]. Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response[" + _ex.Message + "].Please check the data format Or the Key Mapping.");
            }

            m_MAGNEFLEXCommon.debugMessage("- ProcessReferenceIDResponse\n");

            return _response;
        }
        /// <summary>
        /// JSON reference-ID mapping reads the transaction ID, both messages, the auth code and the
        /// status; no amount, CVV or AVS result is read here. Token text is copied as is, and
        /// missing paths leave fields unchanged.
        /// </summary>
        ProcessReferenceIDResponse ProcessReferenceIDResponseJSON(MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType, ProcessReferenceIDResponse lpResponse, string lpProcessorResponse)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessReferenceIDResponseJSON:\n");
            m_MAGNEFLEXCommon.debugMessage(":ProcessReferenceIDResponseJSON:Response:" + lpProcessorResponse + "\n");

            ProcessReferenceIDResponse _result = lpResponse;

            string _strKey = null;
            try
            {
                m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponseJSON:+ Cleanup\n");
                // Cleanup runs before the JSON reader sees the text.
                string _tempResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(lpProcessorResponse, GetProcessorAPI());
                m_MAGNEFLEXCommon.debugMessage(_tempResponse);
                m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponseJSON:- Cleanup\n");
                m_MAGNEFLEXCommon.debugMessage(":ProcessReferenceIDResponseJSON: Loading JSON\n");
                // The top-level JSON value must be an object; anything else fails the cast and is
                // reported as a data-format error.
                Newtonsoft.Json.JsonTextReader _reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(_tempResponse));
                Newtonsoft.Json.Linq.JObject _jsonProcessorResponse = (Newtonsoft.Json.Linq.JObject)(Newtonsoft.Json.Linq.JToken.ReadFrom(_reader));

                // Mappings are read without fallback indicator or card type, so only
                // FIELDMAP_{field}_REFERENCEID_{type} and FIELDMAP_{field} are consulted.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONID", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionID = _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionMessage = _jsonToken.ToString();
                    }
                }

                // The second message is appended in brackets to the first.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionMessage += "[" + _jsonToken.ToString() + "]";
                    }
                }

                _strKey = GetFieldMapping(null, null, "AUTHCODE", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.AuthCode = _jsonToken.ToString();
                    }
                }


                // Approval by list or exact match, as in the other mappers.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONSTATUS", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();

                        m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponseJSON:: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                        string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                        m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponseJSON:: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                        if (_fieldSeparator != null)
                        {
                            string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponseJSON: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");

                            if (_successValue != null)
                            {
                                if (_successValue.IndexOf(_fieldSeparator) > -1)
                                {
                                    string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                    if (_arrValues != null && _arrValues.Length > 0)
                                    {
                                        for (int i = 0; i < _arrValues.Length; i++)
                                        {
                                            m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponseJSON: Compare [" + _arrValues[i] + "]=[" + _result.TransactionOutput.TransactionStatus + "]" + _successValue + "\n");
                                            if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                            {
                                                _result.TransactionOutput.IsTransactionApproved = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();
                                    if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                    {
                                        _result.TransactionOutput.IsTransactionApproved = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();
                            if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                            {
                                _result.TransactionOutput.IsTransactionApproved = true;
                            }
                        }
                    }
                }
                _reader.Close();

                // The single ProcessorResponse detail replaces any earlier details on the
                // response.
                List<KeyValuePair<string, string>> _temp = new List<KeyValuePair<string, string>>();
                _temp.Add(new KeyValuePair<string, string>("ProcessorResponse", lpProcessorResponse));
                _result.TransactionOutput.TransactionOutputDetails = _temp.ToArray();
            }
            catch (System.Exception _ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- ProcessReferenceIDResponseJSON:Unable to Load Processor Response[" + _ex.Message + "] Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response:[" + _ex.Message + "]Please check the data format Or the Key Mapping.");
            }
            m_MAGNEFLEXCommon.debugMessage("- ProcessReferenceIDResponseJSON\n");

            return _result;
        }
        /// <summary>
        /// XML reference-ID mapping reads the transaction ID, amount, both messages, auth code and
        /// status; no CVV or AVS result. Unlike the card mappers, the MSG1 payload lookup here does
        /// not check whether the payload root is an empty tag.
        /// </summary>
        ProcessReferenceIDResponse ProcessReferenceIDResponseXML(MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType, ProcessReferenceIDResponse lpResponse, string lpProcessorResponse)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessReferenceIDResponseXML:\n");
            m_MAGNEFLEXCommon.debugMessage(":ProcessReferenceIDResponseXML:Response:" + lpProcessorResponse + "\n");
            ProcessReferenceIDResponse _result = lpResponse;
            string _strKey = null;
            try
            {
                XmlNode _xmlNodeResult = null;
                XmlDocument _xmlProcessorResponse = new XmlDocument { XmlResolver = null };
                XmlDocument _xmlCDATAResponse = new XmlDocument { XmlResolver = null };
                // The outer reply is parsed from the cleaned text; a reply that is not XML fails
                // here.
                string _tempResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(lpProcessorResponse, GetProcessorAPI());
                _xmlProcessorResponse.LoadXml(_tempResponse);
                // The same CDATA test as the card mappers: any occurrence of the word starts the
                // payload step, and a missing PAYLOAD mapping or node leaves only the outer reply
                // to search.
                if (_tempResponse.ToUpper().IndexOf("CDATA") >= 0)
                {
                    m_MAGNEFLEXCommon.debugMessage(":ProcessReferenceIDResponse: CDATA Found\n");
                    _strKey = GetFieldMapping(null, null, "PAYLOAD", lpFunctionType, lpTransactionType);
                    if (_strKey != null)
                    {
                        _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponse:+ Cleanup\n");
                            string _tempCDATAResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(_xmlNodeResult.InnerText, GetProcessorAPI());
                            m_MAGNEFLEXCommon.debugMessage(_tempCDATAResponse);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponse:- Cleanup\n");
                            _xmlCDATAResponse.LoadXml(_tempCDATAResponse);
                        }
                    }
                }
                // Outer reply first, then the payload document's root element.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONID", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionID = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionID = _xmlNodeResult.InnerText;
                        }
                    }
                }

                // Current-culture parse; unparseable text leaves the amount unchanged.
                _strKey = GetFieldMapping(null, null, "AUTHORIZEDAMOUNT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        decimal _temp = 0;
                        if (Decimal.TryParse(_xmlNodeResult.InnerText, out _temp))
                        {
                            _result.TransactionOutput.AuthorizedAmount = _temp;
                        }
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            decimal _temp = 0;
                            if (Decimal.TryParse(_xmlNodeResult.InnerText, out _temp))
                            {
                                _result.TransactionOutput.AuthorizedAmount = _temp;
                            }
                        }
                    }
                }

                // The second message, read next, is appended in brackets to this one.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionMessage = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionMessage = _xmlNodeResult.InnerText;
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionMessage += "[" + _xmlNodeResult.InnerText + "]";
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionMessage += "[" + _xmlNodeResult.InnerText + "]";
                        }
                    }
                }

                _strKey = GetFieldMapping(null, null, "AUTHCODE", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.AuthCode = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.AuthCode = _xmlNodeResult.InnerText;
                        }
                    }
                }

                // Approval rules match the other XML mappers: split on the separator when the
                // success value contains it, otherwise compare exactly.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONSTATUS", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;

                        m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponse: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                        string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                        m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponse: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                        if (_fieldSeparator != null)
                        {
                            string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponse: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");
                            if (_successValue != null)
                            {
                                if (_successValue.IndexOf(_fieldSeparator) > -1)
                                {
                                    string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                    if (_arrValues != null && _arrValues.Length > 0)
                                    {
                                        for (int i = 0; i < _arrValues.Length; i++)
                                        {
                                            m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponse: Compare [" + _arrValues[i] + "]=[" + _result.TransactionOutput.TransactionStatus + "]" + _successValue + "\n");
                                            if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                            {
                                                _result.TransactionOutput.IsTransactionApproved = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                    if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                    {
                                        _result.TransactionOutput.IsTransactionApproved = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                            if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                            {
                                _result.TransactionOutput.IsTransactionApproved = true;
                            }
                        }
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;

                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                            string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                            if (_fieldSeparator != null)
                            {
                                string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");
                                if (_successValue != null)
                                {

                                    if (_successValue.IndexOf(_fieldSeparator) > -1)
                                    {
                                        string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                        if (_arrValues != null && _arrValues.Length > 0)
                                        {
                                            for (int i = 0; i < _arrValues.Length; i++)
                                            {
                                                m_MAGNEFLEXCommon.debugMessage(": ProcessCardSwipeResponse: Compare [" + _arrValues[i] + "]=[" + _result.TransactionOutput.TransactionStatus + "]" + _successValue + "\n");
                                                if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                                {
                                                    _result.TransactionOutput.IsTransactionApproved = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                        if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                        {
                                            _result.TransactionOutput.IsTransactionApproved = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                {
                                    _result.TransactionOutput.IsTransactionApproved = true;
                                }
                            }
                        }
                    }
                }
                // Details become a single ProcessorResponse entry with the raw reply.
                List<KeyValuePair<string, string>> _details = new List<KeyValuePair<string, string>>();
                _details.Add(new KeyValuePair<string, string>("ProcessorResponse", lpProcessorResponse));
                _result.TransactionOutput.TransactionOutputDetails = _details.ToArray();
            }
            catch (System.Exception)
            {
                // The last mapping path read is named in the message to point at the failing
                // field.
                m_MAGNEFLEXCommon.debugMessage("- ProcessReferenceIDResponse:Unable to Load Processor Response" + (_strKey != null ? "[" + _strKey + "]." : ".") + " Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response" + (_strKey != null ? "[" + _strKey + "]." : ".") + "Please check the data format Or the Key Mapping.");
            }
            m_MAGNEFLEXCommon.debugMessage("- ProcessReferenceIDResponse:\n");

            return _result;
        }
        /// <summary>
        /// Chooses the EMV mapper by processor API, passing the fallback indicator and card type
        /// through for key selection.
        /// </summary>
        ProcessEMVSREDResponse ProcessEMVSREDResponse(string lpFallbackIndicator, string lpCardType, MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType, ProcessEMVSREDResponse lpResponse, string lpProcessorResponse)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessEMVSREDResponse:\n");
            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponse:+ Response\n");
            m_MAGNEFLEXCommon.debugMessage(lpProcessorResponse);
            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponse:- Response\n");

            ProcessEMVSREDResponse _response = lpResponse;
            try
            {
                string _ProcessorAPI = GetProcessorAPI();
                m_MAGNEFLEXCommon.debugMessage(": ProcessReferenceIDResponse:ProcessorAPI:" + _ProcessorAPI + "\n");

                // Fallback indicator and card type pass through to both mappers, but only the XML
                // mapper uses them for every field mapping.
                if (_ProcessorAPI.Equals("XML"))
                {
                    _response = ProcessEMVSREDResponseXML(lpFallbackIndicator, lpCardType, lpFunctionType, lpTransactionType, lpResponse, lpProcessorResponse);
                } 
                else if (_ProcessorAPI.Equals("JSON"))
                {
                    _response = ProcessEMVSREDResponseJSON(lpFallbackIndicator, lpCardType, lpFunctionType, lpTransactionType, lpResponse, lpProcessorResponse);
                }
            }
            catch (System.Exception _ex)
            {
                // Wraps the mapper's message in another set of brackets.
                m_MAGNEFLEXCommon.debugMessage("- ProcessEMVSREDResponse:Unable to Load Processor Response[" + _ex.Message + "]. Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response[" + _ex.Message + "].Please check the data format Or the Key Mapping.");
            }

            m_MAGNEFLEXCommon.debugMessage("- ProcessEMVSREDResponse\n");

            return _response;
        }
        /// <summary>
        /// EMV JSON mapping adds issuer authentication data and two issuer script templates to the
        /// usual fields. Unlike the EMV XML mapper, mappings here are looked up without the
        /// fallback indicator or card type; those two are used only for the
        /// FIXED_ISSUERAUTHENTICATIONDATA field mapping.
        /// </summary>
        ProcessEMVSREDResponse ProcessEMVSREDResponseJSON(string lpFallbackIndicator, string lpCardType, MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType, ProcessEMVSREDResponse lpResponse, string lpProcessorResponse)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessEMVSREDResponseJSON:\n");
            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseJSON:+ Response\n");
            m_MAGNEFLEXCommon.debugMessage(lpProcessorResponse);
            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseJSON:- Response\n");

            string _strKey = null;
            ProcessEMVSREDResponse _result = lpResponse;
            try
            {
                m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseJSON:+ Cleanup\n");
                // Cleanup precedes parsing; the uncleaned reply is kept for the ProcessorResponse
                // detail.
                string _tempResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(lpProcessorResponse, GetProcessorAPI());
                m_MAGNEFLEXCommon.debugMessage(_tempResponse);
                m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseJSON:- Cleanup\n");
                m_MAGNEFLEXCommon.debugMessage(":ProcessEMVSREDResponseJSON: Loading JSON\n");
                // A top-level value that is not a JSON object fails the cast and is reported as a
                // data-format error.
                Newtonsoft.Json.JsonTextReader _reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(_tempResponse));
                Newtonsoft.Json.Linq.JObject _jsonProcessorResponse = (Newtonsoft.Json.Linq.JObject)(Newtonsoft.Json.Linq.JToken.ReadFrom(_reader));

                // Missing paths leave fields as they were.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONID", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionID = _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionMessage = _jsonToken.ToString();
                    }
                }

                // The second message is appended in brackets to the first.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONMSG2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionMessage += "[" + _jsonToken.ToString() + "]";
                    }
                }

                // The amount is parsed with the current culture; a failed parse keeps the previous
                // amount.
                _strKey = GetFieldMapping(null, null, "AUTHORIZEDAMOUNT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        decimal _temp = 0;
                        if (Decimal.TryParse(_jsonToken.ToString(), out _temp))
                        {
                            _result.TransactionOutput.AuthorizedAmount = _temp;
                        }
                    }
                }

                // With no ISSUERAUTHENTICATIONDATA mapping, the value comes from the
                // FIXED_ISSUERAUTHENTICATIONDATA setting, else from the
                // FIXED_ISSUERAUTHENTICATIONDATA field mapping, whose text is used as the data
                // itself rather than as a path. When a mapping exists but matches nothing, neither
                // fixed value is used.
                _strKey = GetFieldMapping(null, null, "ISSUERAUTHENTICATIONDATA", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.IssuerAuthenticationData = _jsonToken.ToString();
                    }
                }
                else
                {
                    _strKey = FIXED_ISSUERAUTHENTICATIONDATA;
                    if (_strKey != null)
                    {
                        _result.TransactionOutput.IssuerAuthenticationData = _strKey;
                    }
                    else
                    {
                        _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "FIXED_ISSUERAUTHENTICATIONDATA", lpFunctionType, lpTransactionType);
                        if (_strKey != null)
                        {
                            _result.TransactionOutput.IssuerAuthenticationData = _strKey;
                        }
                    }
                }


                // Script templates are copied as token text; a missing token leaves the previous
                // value.
                _strKey = GetFieldMapping(null, null, "ISSUERSCRIPTTEMPLATE1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.IssuerScriptTemplate1 = _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "ISSUERSCRIPTTEMPLATE2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.IssuerScriptTemplate2 = _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "ISSUERAUTHENTICATIONDATA", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.IssuerAuthenticationData = _jsonToken.ToString();
                    }
                }


                _strKey = GetFieldMapping(null, null, "CVVRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.CVVResult += _jsonToken.ToString();

                    }
                }

                _strKey = GetFieldMapping(null, null, "AVSRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.AVSResult = _jsonToken.ToString();
                    }
                }

                _strKey = GetFieldMapping(null, null, "AUTHCODE", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.AuthCode = _jsonToken.ToString();
                    }
                }

                // Approval by list or exact match, read with the function and transaction type
                // only.
                _strKey = GetFieldMapping(null, null, "TRANSACTIONSTATUS", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    Newtonsoft.Json.Linq.JToken _jsonToken = _jsonProcessorResponse.SelectToken(_strKey);
                    if (_jsonToken != null)
                    {
                        _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();

                        m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseJSON:: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                        string _fieldSeparator = GetFieldMapping(null, null, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                        m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseJSON:: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                        if (_fieldSeparator != null)
                        {
                            string _successValue = GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseJSON: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");

                            if (_successValue != null)
                            {
                                if (_successValue.IndexOf(_fieldSeparator) > -1)
                                {
                                    string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                    if (_arrValues != null && _arrValues.Length > 0)
                                    {
                                        for (int i = 0; i < _arrValues.Length; i++)
                                        {
                                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseJSON: Compare [" + _arrValues[i] + "]=[" + _result.TransactionOutput.TransactionStatus + "]" + _successValue + "\n");
                                            if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                            {
                                                _result.TransactionOutput.IsTransactionApproved = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();
                                    if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                    {
                                        _result.TransactionOutput.IsTransactionApproved = true;
                                    }

                                }
                            }
                        }
                        else
                        {
                            _result.TransactionOutput.TransactionStatus = _jsonToken.ToString();
                            if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(null, null, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                            {
                                _result.TransactionOutput.IsTransactionApproved = true;
                            }
                        }
                    }
                }

                _reader.Close();
                // Details become a single ProcessorResponse entry with the raw reply.
                List<KeyValuePair<string, string>> _details = new List<KeyValuePair<string, string>>();
                _details.Add(new KeyValuePair<string, string>("ProcessorResponse", lpProcessorResponse));
                _result.TransactionOutput.TransactionOutputDetails = _details.ToArray();
            }
            catch (System.Exception _ex)
            {
                // The exception's own message is carried into the rethrown one.
                m_MAGNEFLEXCommon.debugMessage("- ProcessEMVSREDResponseJSON:Unable to Load Processor Response[" + _ex.Message + "] Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response:[" + _ex.Message + "]Please check the data format Or the Key Mapping.");
            }
            m_MAGNEFLEXCommon.debugMessage("- ProcessEMVSREDResponseJSON:\n");

            return _result;
        }
        /// <summary>
        /// EMV XML mapping passes the fallback indicator and card type to every GetFieldMapping
        /// call, so each field can have fallback- or card-specific paths. It adds an optional HTML
        /// decode of the CDATA payload, issuer authentication data with a fixed-value fallback, and
        /// two issuer script templates.
        /// </summary>
        ProcessEMVSREDResponse ProcessEMVSREDResponseXML(string lpFallbackIndicator, string lpCardType, MAGNEFLEXFunctionType lpFunctionType, TransactionType lpTransactionType, ProcessEMVSREDResponse lpResponse, string lpProcessorResponse)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessEMVSREDResponseXML:\n");
            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:+ Response\n");
            m_MAGNEFLEXCommon.debugMessage(lpProcessorResponse);
            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:- Response\n");

            string _strKey = null;
            ProcessEMVSREDResponse _result = lpResponse;
            try
            {
                XmlNode _xmlNodeResult = null;
                XmlDocument _xmlProcessorResponse = new XmlDocument { XmlResolver = null };
                XmlDocument _xmlCDATAResponse = new XmlDocument { XmlResolver = null };

                m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:+ Cleanup\n");
                // The cleaned reply is parsed below; the original is kept for the
                // ProcessorResponse detail.
                string _tempResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(lpProcessorResponse, GetProcessorAPI());
                m_MAGNEFLEXCommon.debugMessage(_tempResponse);
                m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:- Cleanup\n");

                // A reply that is not XML fails here, before the CDATA test.
                _xmlProcessorResponse.LoadXml(_tempResponse);
                m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:Loaded XML\n");
                m_MAGNEFLEXCommon.debugMessage(_xmlProcessorResponse.InnerXml);

                // Any occurrence of the word CDATA, in any letter case, starts the payload step;
                // the PAYLOAD mapping itself may be fallback- or card-specific here.
                if (_tempResponse.ToUpper().IndexOf("CDATA") >= 0)
                {
                    m_MAGNEFLEXCommon.debugMessage(":ProcessEMVSREDResponseXML: CDATA Found\n");
                    _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "PAYLOAD", lpFunctionType, lpTransactionType);
                    if (_strKey != null)
                    {
                        _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:+ Cleanup\n");
                            string _tempCDATAResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(_xmlNodeResult.InnerText, GetProcessorAPI());
                            // The payload is HTML-decoded only when GetHtmlDecode returns TRUE;
                            // here an absent setting means no decode, whereas the public Process
                            // methods decode the whole reply when the setting is absent. Example:
                            // &lt;R&gt;00&lt;/R&gt; becomes <R>00</R> before it is parsed.
                            string _CDATAHTMLDecode = GetHtmlDecode(lpFallbackIndicator, lpCardType, lpFunctionType, lpTransactionType);
                            if (_CDATAHTMLDecode != null)
                            {
                                m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML: DECRYPTANDFORWARD_PROCESSOR_RESPONSE_HTMLDECODE = " + _CDATAHTMLDecode + "\n");
                                if (_CDATAHTMLDecode.ToUpper().Equals("TRUE"))
                                {
                                    _tempCDATAResponse = System.Web.HttpUtility.HtmlDecode(_tempCDATAResponse);
                                }
                            }
                            m_MAGNEFLEXCommon.debugMessage(_tempCDATAResponse);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:- Cleanup\n");
                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:+ Load CDATA\n");
                            // Payload text that is still not XML after the optional decode makes
                            // the whole mapping fail with the PAYLOAD path named.
                            _xmlCDATAResponse.LoadXml(_tempCDATAResponse);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:- Load CDATA\n");
                        }
                        else
                        {
                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:- PAYLOAD NOT FOUND\n");
                        }
                    }
                    else
                    {
                        m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML:- PAYLOAD FIELD MAPPING NOT FOUND\n");
                    }
                }


                // Outer reply first, then the payload root; relative paths resolve one level
                // deeper in the payload.
                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONID", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionID = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionID = _xmlNodeResult.InnerText;
                        }
                    }
                }

                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONMSG1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionMessage = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionMessage = _xmlNodeResult.InnerText;
                        }
                    }
                }

                // The second message is appended in brackets to the first.
                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONMSG2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionMessage += "[" + _xmlNodeResult.InnerText + "]";
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionMessage += "[" + _xmlNodeResult.InnerText + "]";
                        }
                    }
                }

                // Issuer authentication data prefers a node in the outer reply, then in the
                // payload. If the mapping is absent, the node is found in neither, or no payload
                // was parsed, the FIXED_ISSUERAUTHENTICATIONDATA setting is used, then the
                // FIXED_ISSUERAUTHENTICATIONDATA field mapping as a literal value.
                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "ISSUERAUTHENTICATIONDATA", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.IssuerAuthenticationData = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.IssuerAuthenticationData = _xmlNodeResult.InnerText;
                        }
                        else
                        {
                            _strKey = FIXED_ISSUERAUTHENTICATIONDATA;
                            if (_strKey != null)
                            {
                                _result.TransactionOutput.IssuerAuthenticationData = _strKey;
                            }
                            else
                            {
                                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "FIXED_ISSUERAUTHENTICATIONDATA", lpFunctionType, lpTransactionType);
                                if (_strKey != null)
                                {
                                    _result.TransactionOutput.IssuerAuthenticationData = _strKey;
                                }
                            }
                        }
                    }
                    else
                    {
                        _strKey = FIXED_ISSUERAUTHENTICATIONDATA;
                        if (_strKey != null)
                        {
                            _result.TransactionOutput.IssuerAuthenticationData = _strKey;
                        }
                        else
                        {
                            _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "FIXED_ISSUERAUTHENTICATIONDATA", lpFunctionType, lpTransactionType);
                            if (_strKey != null)
                            {
                                _result.TransactionOutput.IssuerAuthenticationData = _strKey;
                            }
                        }
                    }
                }
                else
                {
                    _strKey = FIXED_ISSUERAUTHENTICATIONDATA;
                    if (_strKey != null)
                    {
                        _result.TransactionOutput.IssuerAuthenticationData = _strKey;
                    }
                    else
                    {
                        _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "FIXED_ISSUERAUTHENTICATIONDATA", lpFunctionType, lpTransactionType);
                        if (_strKey != null)
                        {
                            _result.TransactionOutput.IssuerAuthenticationData = _strKey;
                        }
                    }
                }

                // Script templates follow the usual outer-then-payload lookup; no fixed fallback
                // applies to them.
                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "ISSUERSCRIPTTEMPLATE1", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.IssuerScriptTemplate1 = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.IssuerScriptTemplate1 = _xmlNodeResult.InnerText;
                        }
                    }
                }

                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "ISSUERSCRIPTTEMPLATE2", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.IssuerScriptTemplate2 = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.IssuerScriptTemplate2 = _xmlNodeResult.InnerText;
                        }
                    }
                }


                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "CVVRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.CVVResult = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.CVVResult = _xmlNodeResult.InnerText;
                        }
                    }
                }

                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "AVSRESULT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.AVSResult = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.AVSResult = _xmlNodeResult.InnerText;
                        }
                    }
                }

                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "AUTHCODE", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.AuthCode = _xmlNodeResult.InnerText;
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.AuthCode = _xmlNodeResult.InnerText;
                        }
                    }
                }



                // The amount is read last among the data fields, with a current-culture parse;
                // unparseable text keeps the previous amount.
                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "AUTHORIZEDAMOUNT", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    if (_xmlNodeResult != null)
                    {
                        decimal _temp = 0;
                        if (Decimal.TryParse(_xmlNodeResult.InnerText, out _temp))
                        {
                            _result.TransactionOutput.AuthorizedAmount = _temp;
                        }
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            decimal _temp = 0;
                            if (Decimal.TryParse(_xmlNodeResult.InnerText, out _temp))
                            {
                                _result.TransactionOutput.AuthorizedAmount = _temp;
                            }
                        }
                    }
                }

                // Approval uses fallback- and card-specific separator and success mappings, so an
                // EMV fallback can define its own success codes; otherwise the rules match the
                // other mappers.
                _strKey = GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONSTATUS", lpFunctionType, lpTransactionType);
                if (_strKey != null)
                {
                    _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(_strKey);
                    string _fieldSeparator = string.Empty;
                    if (_xmlNodeResult != null)
                    {
                        _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;

                        m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                        _fieldSeparator = GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                        m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                        if (_fieldSeparator != null)
                        {
                            string _successValue = GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");
                            if (_successValue != null)
                            {
                                if (_successValue.IndexOf(_fieldSeparator) > -1)
                                {
                                    string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                    if (_arrValues != null && _arrValues.Length > 0)
                                    {
                                        for (int i = 0; i < _arrValues.Length; i++)
                                        {
                                            if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                            {
                                                _result.TransactionOutput.IsTransactionApproved = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                    if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                    {
                                        _result.TransactionOutput.IsTransactionApproved = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                            if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                            {
                                _result.TransactionOutput.IsTransactionApproved = true;
                            }
                        }
                    }
                    else if (_xmlCDATAResponse.DocumentElement != null)
                    {
                        _xmlNodeResult = _xmlCDATAResponse.DocumentElement.SelectSingleNode(_strKey);
                        if (_xmlNodeResult != null)
                        {
                            _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;

                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML: TRANSACTIONSTATUS=" + _result.TransactionOutput.TransactionStatus + "\n");
                            _fieldSeparator = GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONSTATUS_FIELD_SEPARATOR", lpFunctionType, lpTransactionType);
                            m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML: TRANSACTIONSTATUS_FIELD_SEPARATOR=" + _fieldSeparator + "\n");
                            if (_fieldSeparator != null)
                            {
                                string _successValue = GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType);
                                m_MAGNEFLEXCommon.debugMessage(": ProcessEMVSREDResponseXML: TRANSACTIONSTATUS_SUCCESS=" + _successValue + "\n");
                                if (_successValue != null)
                                {

                                    if (_successValue.IndexOf(_fieldSeparator) > -1)
                                    {
                                        string[] _arrValues = _successValue.Split(_fieldSeparator.ToCharArray());
                                        if (_arrValues != null && _arrValues.Length > 0)
                                        {
                                            for (int i = 0; i < _arrValues.Length; i++)
                                            {
                                                if (_result.TransactionOutput.TransactionStatus.Equals(_arrValues[i]))
                                                {
                                                    _result.TransactionOutput.IsTransactionApproved = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                        if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                        {
                                            _result.TransactionOutput.IsTransactionApproved = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                _result.TransactionOutput.TransactionStatus = _xmlNodeResult.InnerText;
                                if (_result.TransactionOutput.TransactionStatus.Equals(GetFieldMapping(lpFallbackIndicator, lpCardType, "TRANSACTIONSTATUS_SUCCESS", lpFunctionType, lpTransactionType)))
                                {
                                    _result.TransactionOutput.IsTransactionApproved = true;
                                }
                            }
                        }
                    }
                }

                // Details become a single ProcessorResponse entry; for a later REJECT,
                // ProcessEMVSREDTemplate reads it back through RetrieveKeyValue.
                List<KeyValuePair<string, string>> _details = new List<KeyValuePair<string, string>>();
                _details.Add(new KeyValuePair<string, string>("ProcessorResponse", lpProcessorResponse));
                _result.TransactionOutput.TransactionOutputDetails = _details.ToArray();
            }
            catch (System.Exception)
            {
                // The message names the last mapping path read, or has only a full stop when none
                // was reached.
                m_MAGNEFLEXCommon.debugMessage("- ProcessEMVSREDResponseXML:Unable to Load Processor Response" + (_strKey != null ? "[" + _strKey + "]." : ".") + " Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Response" + (_strKey != null ? "[" + _strKey + "]." : ".") + "Please check the data format Or the Key Mapping.");
            }
            m_MAGNEFLEXCommon.debugMessage("- ProcessEMVSREDResponseXML:\n");

            return _result;
        }

        /// <summary>
        /// Fills the reference-ID template. The reference transaction ID goes into both
        /// {ReferenceTransactionID} and {TransactionID}, the reference auth code into both
        /// {AuthCode} and {ReferenceAuthCode}, then the amount, then any TransactionInputDetails
        /// pairs. Placeholders whose value is null stay in the text, so a detail pair with the same
        /// key can still fill them, and otherwise they are sent as written.
        /// </summary>
        string ProcessReferenceIDTemplate(ProcessReferenceIDRequest lpRequest)
        {
            string _strTemplate = "";

            try
            {
                // Reference-ID templates are chosen without fallback indicator or card type, so
                // the keys tried are TEMPLATE_REFERENCEID_{type}, then TEMPLATE_{type}.
                _strTemplate = LoadRequestTemplate(null, null, MAGNEFLEXFunctionType.PROCESSREFERENCEID, lpRequest.TransactionInput.TransactionType);
                if (_strTemplate == null)
                {
                    return _strTemplate;
                }

                if (lpRequest.TransactionInput.ReferenceTransactionID != null)
                {
                    // Values are escaped for the processor API before insertion, so a reference ID
                    // containing & becomes &amp; in an XML template.
                    _strTemplate = _strTemplate.Replace("{ReferenceTransactionID}", EncodeTemplateValue(lpRequest.TransactionInput.ReferenceTransactionID));
                    _strTemplate = _strTemplate.Replace("{TransactionID}", EncodeTemplateValue(lpRequest.TransactionInput.ReferenceTransactionID));
                }

                // Amount.Value throws if Amount is null, and that is reported as a template error.
                // The amount goes in minor units, two decimals without the point: 12.5m ->
                // "12.50" -> "1250".
                _strTemplate = _strTemplate.Replace("{Amount}", lpRequest.TransactionInput.Amount.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));

                if (lpRequest.TransactionInput.ReferenceAuthCode != null)
                {
                    _strTemplate = _strTemplate.Replace("{AuthCode}", EncodeTemplateValue(lpRequest.TransactionInput.ReferenceAuthCode));
                    _strTemplate = _strTemplate.Replace("{ReferenceAuthCode}", EncodeTemplateValue(lpRequest.TransactionInput.ReferenceAuthCode));
                }

                // Detail pairs are applied last, after the fixed placeholders, so they cannot
                // change a placeholder already filled but can fill one left over.
                _strTemplate = ReplaceVariables(lpRequest.TransactionInput.TransactionInputDetails, _strTemplate);
            }
            catch (System.Exception)
            {
                throw new System.Exception("Unable to Load Processor Template. Please check the config file for template location and ensure the templates exists");
            }

            return _strTemplate;
        }
        /// <summary>
        /// Fills the EMV template chosen by the reader's fallback indicator and card type. For a
        /// REJECT it also fills {UniqueID} from the TRANSACTIONID node of the earlier EMV reply,
        /// when one is given, and {ActionCode}; other transaction types fill only {Amount} and the
        /// detail pairs.
        /// </summary>
        string ProcessEMVSREDTemplate(ProcessEMVSREDRequest lpRequest, BLL.RequestSmartCardResponse lpSmartCardResponse, ProcessEMVSREDResponse lpPreviousEMVSREDResponse)
        {
            m_MAGNEFLEXCommon.debugMessage(":+ ProcessEMVSREDTemplate:\n");
            string _strTemplate = "";

            try
            {
                _strTemplate = LoadRequestTemplate(lpSmartCardResponse.TransactionOutput.FallbackIndicator, lpSmartCardResponse.TransactionOutput.CardType, MAGNEFLEXFunctionType.PROCESSEMVSRED, lpRequest.TransactionInput.TransactionType);
                if (_strTemplate == null)
                {
                    return _strTemplate;
                }

                // The invariant format rounds to two places before the point is removed: 9.999m
                // gives 10.00 and then 1000, and -3m gives -300.
                _strTemplate = _strTemplate.Replace("{Amount}", lpRequest.TransactionInput.Amount.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));

                if (lpRequest.TransactionInput.TransactionType == TransactionType.REJECT)
                {
                    // A null earlier response skips the {UniqueID} step, leaving the placeholder
                    // for a detail pair or for the processor to receive as written.
                    if (lpPreviousEMVSREDResponse != null)
                    {
                        try
                        {
                            XmlNode _xmlNodeResult = null;
                            XmlDocument _xmlProcessorResponse = new XmlDocument { XmlResolver = null };
                            // The earlier raw processor reply is parsed as XML whatever the API
                            // setting.
                            string _strPreviousResponse = RetrieveKeyValue(lpPreviousEMVSREDResponse.TransactionOutput.TransactionOutputDetails, "ProcessorResponse");
                            if (_strPreviousResponse != null)
                            {
                                m_MAGNEFLEXCommon.debugMessage(":ProcessEMVSREDTemplate:+ProcessorResponse\n");
                                m_MAGNEFLEXCommon.debugMessage(":ProcessEMVSREDTemplate:\n");
                                m_MAGNEFLEXCommon.debugMessage(_strPreviousResponse + "\n");
                                m_MAGNEFLEXCommon.debugMessage("\n");
                                m_MAGNEFLEXCommon.debugMessage(":ProcessEMVSREDTemplate:-ProcessorResponse\n");
                                m_MAGNEFLEXCommon.debugMessage(":ProcessEMVSREDTemplate:+ProcessorResponse Cleanup\n");
                                string _tempResponse = m_MAGNEFLEXProcessorAPI.CleanupResponse(_strPreviousResponse, GetProcessorAPI());
                                m_MAGNEFLEXCommon.debugMessage(_tempResponse + "\n");
                                m_MAGNEFLEXCommon.debugMessage(":ProcessEMVSREDTemplate:+ProcessorResponse Cleanup\n");
                                _xmlProcessorResponse.LoadXml(_tempResponse);
                                // The TRANSACTIONID path for the earlier reply uses the card type
                                // but no fallback indicator, so fallback-specific paths are not
                                // consulted here.
                                _xmlNodeResult = _xmlProcessorResponse.SelectSingleNode(GetFieldMapping(null, lpSmartCardResponse.TransactionOutput.CardType, "TRANSACTIONID", MAGNEFLEXFunctionType.PROCESSEMVSRED, lpRequest.TransactionInput.TransactionType));
                                if (_xmlNodeResult != null)
                                {
                                    _strTemplate = _strTemplate.Replace("{UniqueID}", EncodeTemplateValue(_xmlNodeResult.InnerText));
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            // The outer catch wraps this again, so callers receive the template
                            // message, not this one.
                            m_MAGNEFLEXCommon.debugMessage(":- ProcessEMVSREDTemplate:Unable to Load Processor Response. Please check the data format\n");
                            throw new System.Exception("Unable to Load Processor Response. Please check the data format");
                        }
                    }

                    // The action code is written only for REJECT: DECLINE from the smart-card step
                    // selects 601, and every other status selects 603.
                    if (lpSmartCardResponse.TransactionOutput.TransactionStatus == MAGNEFLEXCommon.EMVTransactionStatus.DECLINE)
                    {
                        _strTemplate = _strTemplate.Replace("{ActionCode}", "601");
                    }
                    else
                    {
                        _strTemplate = _strTemplate.Replace("{ActionCode}", "603");
                    }
                }

                // Detail pairs run last and can fill any placeholder still in the text, including
                // {UniqueID} when no earlier reply supplied it.
                _strTemplate = ReplaceVariables(lpRequest.TransactionInput.TransactionInputDetails, _strTemplate);
            }
            catch (System.Exception)
            {
                m_MAGNEFLEXCommon.debugMessage(":- ProcessEMVSREDTemplate:Unable to Load Processor Response. Please check the data format\n");
                throw new System.Exception("Unable to Load Processor Template. Please check the config file for template location and ensure the templates exists");
            }
            m_MAGNEFLEXCommon.debugMessage(":- ProcessEMVSREDTemplate:\n");
            return _strTemplate;
        }
        /// <summary>
        /// Replaces each detail key, used verbatim, with its escaped value, in array order, so keys
        /// must carry their own delimiters such as {OrderID}. Replace is ordinal and replaces every
        /// occurrence; a null value removes the key text, and a value containing a later key is
        /// replaced again by that later pair. Any exception, such as an empty key, stops the loop
        /// and the template as replaced so far is returned.
        /// </summary>
        string ReplaceVariables(KeyValuePair<string, string>[] lpData,string lpstrTemplate)
        {
            string _strTemplate = lpstrTemplate;
            try
            {
                if (lpData != null)
                {
                    foreach (KeyValuePair<string, string> _pair in lpData)
                    {
                        _strTemplate = _strTemplate.Replace(_pair.Key, EncodeTemplateValue(_pair.Value));
                    }
                }
            }
            catch (System.Exception)
            {

            }
            return _strTemplate;
        }
        /// <summary>
        /// Escapes a value for the template's format. For XML, SecurityElement.Escape turns the
        /// five markup characters into entities, so a&lt;b becomes a&amp;lt;b. For JSON,
        /// JsonConvert.ToString produces a quoted JSON string and the outer quotes are cut off, so
        /// a value with a double quote gains a backslash before it. Any other API passes the value
        /// through, and null stays null.
        /// </summary>
        private string EncodeTemplateValue(string lpValue)
        {
            if (lpValue == null)
            {
                return lpValue;
            }
            string _api = GetProcessorAPI();
            if (_api.Equals("XML"))
            {
                return System.Security.SecurityElement.Escape(lpValue);
            }
            if (_api.Equals("JSON"))
            {
                // The result always includes the two quote characters, so an empty input leaves an
                // empty string after the substring.
                string _json = Newtonsoft.Json.JsonConvert.ToString(lpValue);
                return _json.Substring(1, _json.Length - 2);
            }
            return lpValue;
        }
        /// <summary>
        /// Returns the value of the first pair whose key equals lpstrKey exactly, ordinal and
        /// case-sensitive, or null when the array is null or no key matches. A pair with a null key
        /// throws on Equals; the catch then ends the search and null is returned unless a match was
        /// already found.
        /// </summary>
        string RetrieveKeyValue(KeyValuePair<string, string>[] lpData, string lpstrKey)
        {
            string _strValue = null;
            try
            {
                if (lpData != null)
                {
                    foreach (KeyValuePair<string, string> _pair in lpData)
                    {
                        if(_pair.Key.Equals(lpstrKey))
                        {
                            _strValue = _pair.Value;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return _strValue;
        }

        /// <summary>
        /// Fills the card-swipe template: {Amount} first, then {BillingZIP} and {CVV} from
        /// CardSwipeInput when they are not null, then the detail pairs. CardSwipeInput itself must
        /// be non-null, since its ZIP is read unconditionally; a failure there, like any other, is
        /// reported as a template-loading error.
        /// </summary>
        string ProcessCardSwipeTemplate(ProcessCardSwipeRequest lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessCardSwipeTemplate\n");
            string _strTemplate = "";

            try
            {
                // Card-swipe templates are chosen without fallback indicator or card type:
                // TEMPLATE_CARDSWIPE_{type}, then TEMPLATE_{type}.
                _strTemplate = LoadRequestTemplate(null, null, MAGNEFLEXFunctionType.PROCESSCARDSWIPE, lpRequest.TransactionInput.TransactionType);
                if (_strTemplate == null)
                {
                    return _strTemplate;
                }


                // Amount must have a value; a null amount throws and is reported with the template
                // message. 100m becomes 100.00 and then 10000.
                _strTemplate = _strTemplate.Replace("{Amount}", lpRequest.TransactionInput.Amount.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));

                if (lpRequest.CardSwipeInput.ZIP != null)
                {
                    // ZIP and CVV are escaped for the processor API; when null, the placeholders
                    // stay for a detail pair to fill.
                    _strTemplate = _strTemplate.Replace("{BillingZIP}", EncodeTemplateValue(lpRequest.CardSwipeInput.ZIP));
                }
                if (lpRequest.CardSwipeInput.CVV != null)
                {
                    _strTemplate = _strTemplate.Replace("{CVV}", EncodeTemplateValue(lpRequest.CardSwipeInput.CVV));
                }
                _strTemplate = ReplaceVariables(lpRequest.TransactionInput.TransactionInputDetails, _strTemplate);
            }
            catch (System.Exception)
            {
                throw new System.Exception("Unable to Load Processor Template. Please check the config file for template location and ensure the templates exists");
            }

            m_MAGNEFLEXCommon.debugMessage("- ProcessCardSwipeTemplate\n");
            return _strTemplate;
        }
        /// <summary>
        /// Fills the manual-card template in the same order as the card-swipe one, reading ZIP and
        /// CVV from ManualCardInput, which must be non-null. Any failure, including a null amount,
        /// surfaces as the template-loading message.
        /// </summary>
        string ProcessManualCardTemplate(ProcessManualCardRequest lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ ProcessManualCardTemplate\n");
            string _strTemplate = "";

            try
            {
                // Manual-card templates are chosen by TEMPLATE_MANUALCARD_{type}, then
                // TEMPLATE_{type}.
                _strTemplate = LoadRequestTemplate(null, null, MAGNEFLEXFunctionType.PROCESSMANUALCARD, lpRequest.TransactionInput.TransactionType);
                if (_strTemplate == null)
                {
                    return _strTemplate;
                }


                _strTemplate = _strTemplate.Replace("{Amount}", lpRequest.TransactionInput.Amount.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));

                if (lpRequest.ManualCardInput.ZIP != null)
                {
                    _strTemplate = _strTemplate.Replace("{BillingZIP}", EncodeTemplateValue(lpRequest.ManualCardInput.ZIP));
                }
                if (lpRequest.ManualCardInput.CVV != null)
                {
                    _strTemplate = _strTemplate.Replace("{CVV}", EncodeTemplateValue(lpRequest.ManualCardInput.CVV));
                }

                _strTemplate = ReplaceVariables(lpRequest.TransactionInput.TransactionInputDetails, _strTemplate);
            }
            catch (System.Exception)
            {
                throw new System.Exception("Unable to Load Processor Template. Please check the config file for template location and ensure the templates exists");
            }

            m_MAGNEFLEXCommon.debugMessage("- ProcessManualCardTemplate\n");
            return _strTemplate;
        }
        /// <summary>
        /// Turns the header file text from LoadCustomHeaders into name and value pairs in file
        /// order, duplicates included. When no header text could be loaded, the result is an empty
        /// array rather than null, so the request always carries a Headers array.
        /// </summary>
        KeyValuePair<string, string>[] ProcessCustomHeaders(string lpFallBackIndicator, string lpCardType, TransactionType lpTransactionType, MAGNEFLEXFunctionType lpFunctionType)
        {
            List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
            try
            {
                string _strHeaders = LoadCustomHeaders(lpFallBackIndicator,lpCardType, lpTransactionType, lpFunctionType);
                if (_strHeaders != null)
                {
                    string[] _arrHeaders = _strHeaders.Split('\n');
                    foreach (string _header in _arrHeaders)
                    {
                        int _index = -1;
                        // IndexOf greater than zero skips blank lines, lines without a colon and
                        // lines whose name would be empty. The value is everything after the first
                        // colon, so Authorization: Basic x:y keeps Basic x:y, and Trim also
                        // removes the carriage return left by CRLF files.
                        if ((_index = _header.IndexOf(':')) > 0)
                        {
                            _headers.Add(new KeyValuePair<string, string>(_header.Substring(0, _index).Trim(),
                                                                          _header.Substring(_index + 1).Trim()));
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                throw new System.Exception("Unable to Load Processor Template. Please check the config file for template location and ensure the templates exists");
            }
            return _headers.ToArray();
        }

        /// <summary>
        /// Sends a transaction that refers to an earlier one by transaction ID and auth code,
        /// through the service's ProcessCardSwipe operation, with the fixed swipe settings standing
        /// in for reader data. Returns a new response with IDs, timestamp and the mapped reply.
        /// Every exception inside the try, including the code-101 fault for malformed
        /// authentication XML, is caught below and rethrown as a MAGNEFLEXFaultException with code
        /// 107.
        /// </summary>
        public ProcessReferenceIDResponse ProcessReferenceID(ProcessReferenceIDRequest lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ DecryptAndForwardHelper:ProcessReferenceID\n");
            ProcessReferenceIDResponse _response = new ProcessReferenceIDResponse();

            DecryptAndForwardV2WS.ProcessCardSwipeResponse _DANDFResult = new DecryptAndForwardV2WS.ProcessCardSwipeResponse();
            _DANDFResult.CardSwipeOutput = new DecryptAndForwardV2WS.CardSwipeOutput();

            _response.TransactionOutput = new MPPGV3WS.TransactionOutput();
            DecryptAndForwardV2WS.ProcessCardSwipeRequest _DANDFRequest = new DecryptAndForwardV2WS.ProcessCardSwipeRequest();

            // A fresh GUID per call; it is the CustomerTransactionID on the request and the ID
            // reported for demo mode and for most faults.
            string _UniqueTransactionID = System.Guid.NewGuid().ToString();

            string _TransactionString = null;

            try
            {
                // SecurityProtocol is process-wide, so this assignment to TLS 1.2 alone also
                // applies to every other outgoing connection made afterwards in the process.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The template is built first, so a missing template ends the call before any
                // credentials are parsed or the service is called.
                _TransactionString = ProcessReferenceIDTemplate(lpRequest);

                _DANDFRequest.PayloadInfo = new DecryptAndForwardV2WS.PayloadInfo();
                // Reference-ID URLs ignore card type and fallback indicator:
                // URL_REFERENCEID_{type}, else DECRYPTANDFORWARD_URL.
                _DANDFRequest.PayloadInfo.Uri = LoadProcessorURL(null, null, MAGNEFLEXFunctionType.PROCESSREFERENCEID, lpRequest.TransactionInput.TransactionType);
                _DANDFRequest.PayloadInfo.Payload = _TransactionString;
                _DANDFRequest.PayloadInfo.Headers = ProcessCustomHeaders(null, null, lpRequest.TransactionInput.TransactionType, MAGNEFLEXFunctionType.PROCESSREFERENCEID);

                _DANDFRequest.EncryptedCardSwipe = new DecryptAndForwardV2WS.EncryptedCardSwipe();
                // Each fixed swipe field comes from its own setting; a missing setting is sent as
                // null.
                _DANDFRequest.EncryptedCardSwipe.Track1 = DECRYPTANDFORWARD_FIXED_TRACK1;
                _DANDFRequest.EncryptedCardSwipe.Track2 = DECRYPTANDFORWARD_FIXED_TRACK2;
                _DANDFRequest.EncryptedCardSwipe.Track3 = "";
                _DANDFRequest.EncryptedCardSwipe.DeviceSN = DECRYPTANDFORWARD_FIXED_DEVICESERIAL;
                _DANDFRequest.EncryptedCardSwipe.KSN = DECRYPTANDFORWARD_FIXED_KSN;
                _DANDFRequest.EncryptedCardSwipe.MagnePrint = DECRYPTANDFORWARD_FIXED_MAGNEPRINT;
                _DANDFRequest.EncryptedCardSwipe.MagnePrintStatus = DECRYPTANDFORWARD_FIXED_MAGNEPRINTSTATUS;

                _DANDFRequest.Authentication = new MAGNEFLEX.Core.DecryptAndForwardV2WS.Authentication();

                bool _UseDefaultAuthentication = true;

                string _strCustomerCode = "";
                string _strUsername = "";
                string _strPassword = "";

                // The pairs, the AUTHENTICATION entry included, are forwarded unchanged on the
                // request as well as read for credentials below.
                if (lpRequest.AdditionalRequestData != null)
                {
                    _DANDFRequest.AdditionalRequestData = lpRequest.AdditionalRequestData;
                }
                if (_DANDFRequest.AdditionalRequestData != null)
                {
                    // Every pair whose key is AUTHENTICATION in any letter case is parsed as XML
                    // and searched with the helper's three XPath strings; a later pair overwrites
                    // fields found by an earlier one.
                    foreach (KeyValuePair<string, string> _pair in _DANDFRequest.AdditionalRequestData)
                    {
                        if (_pair.Key.ToUpper().Equals("AUTHENTICATION"))
                        {
                            XmlDocument _xmlTemp = new XmlDocument { XmlResolver = null };
                            XmlNode _xmlNodeTemp = null;
                            try
                            {

                                // Malformed XML in the AUTHENTICATION value ends the call; a
                                // well-formed value missing some nodes just leaves those fields
                                // empty.
                                _xmlTemp.LoadXml(_pair.Value);
                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_USERNAME);
                                if (_xmlNodeTemp != null)
                                {
                                    _strUsername = _xmlNodeTemp.InnerText;
                                }

                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_CUSTOMERCODE);
                                if (_xmlNodeTemp != null)
                                {
                                    _strCustomerCode = _xmlNodeTemp.InnerText;
                                }

                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_PASSWORD);
                                if (_xmlNodeTemp != null)
                                {
                                    _strPassword = _xmlNodeTemp.InnerText;
                                }
                            }
                            catch (Exception)
                            {
                                // This code-101 fault is thrown inside the outer try, so one of
                                // the handlers at the end catches it and rethrows it with code
                                // 107.
                                throw new MAGNEFLEXFaultException(null, _UniqueTransactionID, Convert.ToString(101), "Invalid Authentication Data Format", null);
                            }
                        }
                    }
                    // All three must be non-empty for request credentials to replace the
                    // configured defaults, so an entry with only a username and password still
                    // sends all three defaults.
                    if (_strCustomerCode.Length > 0 && _strUsername.Length > 0 && _strPassword.Length > 0)
                    {
                        _UseDefaultAuthentication = false;

                        _DANDFRequest.Authentication.CustomerCode = _strCustomerCode;
                        _DANDFRequest.Authentication.Username = _strUsername;
                        _DANDFRequest.Authentication.Password = _strPassword;
                    }
                }

                if (_UseDefaultAuthentication)
                {
                    _DANDFRequest.Authentication.CustomerCode = DECRYPTANDFORWARD_CUSTOMERCODE;
                    _DANDFRequest.Authentication.Username = DECRYPTANDFORWARD_USERNAME;
                    _DANDFRequest.Authentication.Password = DECRYPTANDFORWARD_PASSWORD;
                }


                _DANDFRequest.CustomerTransactionID = _UniqueTransactionID;

                // Demo mode skips the service: both IDs are the local GUID, the timestamp is
                // UtcNow formatted with the current culture, and the demo reply is mapped through
                // the same dispatcher as a live reply, without HTML decoding. The request built
                // above is assembled but never sent.
                if (DECRYPTANDFORWARD_PROCESSOR_DEMOMODE.ToUpper().Equals("TRUE"))
                {
                    _response.CustomerTransactionID = _UniqueTransactionID;
                    _response.MagTranID = _UniqueTransactionID;
                    _response.TransactionUTCTimestamp = System.DateTime.UtcNow.ToString();
                    string _strResponse = LoadDemoResponse(null, MAGNEFLEXFunctionType.PROCESSREFERENCEID, lpRequest.TransactionInput.TransactionType);
                    if (_strResponse != null)
                    {
                        _response = ProcessReferenceIDResponse(MAGNEFLEXFunctionType.PROCESSREFERENCEID, lpRequest.TransactionInput.TransactionType, _response, _strResponse);
                    }
                }
                else
                {
                    // ProcessCardSwipe is the service operation used for reference-ID calls as
                    // well as swipes and manual entries; its IDs and timestamp are copied before
                    // the payload is mapped.
                    _DANDFResult = m_DANDFClient.ProcessCardSwipe(_DANDFRequest);
                    _response.CustomerTransactionID = _DANDFResult.CustomerTransactionID;
                    _response.MagTranID = _DANDFResult.MagTranID;
                    _response.TransactionUTCTimestamp = _DANDFResult.TransactionUTCTimestamp;

                    // PayloadResponse is HTML-decoded unless a decode setting exists with a value
                    // other than TRUE: an absent setting decodes, TRUE decodes, and FALSE or an
                    // empty value passes the reply through unchanged. For example
                    // &lt;Status&gt;00&lt;/Status&gt; becomes <Status>00</Status> before XML
                    // parsing.
                    string _CDATAHTMLDecode = GetHtmlDecode(null, null, MAGNEFLEXFunctionType.PROCESSREFERENCEID, lpRequest.TransactionInput.TransactionType);
                    if (_CDATAHTMLDecode != null)
                    {
                        if (_CDATAHTMLDecode.ToUpper().Equals("TRUE"))
                        {
                            m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessReferenceID: PayLoad Decoded\n");
                            _response = this.ProcessReferenceIDResponse(MAGNEFLEXFunctionType.PROCESSREFERENCEID, lpRequest.TransactionInput.TransactionType, _response, System.Web.HttpUtility.HtmlDecode(_DANDFResult.PayloadResponse));
                        }
                        else
                        {
                            _response = this.ProcessReferenceIDResponse(MAGNEFLEXFunctionType.PROCESSREFERENCEID, lpRequest.TransactionInput.TransactionType, _response, _DANDFResult.PayloadResponse);
                        }
                    }
                    else
                    {
                        _response = this.ProcessReferenceIDResponse(MAGNEFLEXFunctionType.PROCESSREFERENCEID, lpRequest.TransactionInput.TransactionType, _response, System.Web.HttpUtility.HtmlDecode(_DANDFResult.PayloadResponse));
                    }
                }
            }
            catch (FaultException<MAGNEFLEXException> _MAGNEFLEXEx)
            {
                // A fault carrying MAGNEFLEXException detail keeps the MagTranID and
                // CustomerTransactionID from that detail; the other two handlers report the local
                // GUID for both. The general handler must stay last, because FaultException<T>
                // derives from Exception.
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessReferenceID:" + _MAGNEFLEXEx.Message + "\n");
                throw new MAGNEFLEXFaultException(_MAGNEFLEXEx.Detail.MagTranID, _MAGNEFLEXEx.Detail.CustomerTransactionID, Convert.ToString(107), _MAGNEFLEXEx.Message, null);
            }
            catch (FaultException<DecryptForwardFaultException> _DecryptForwardFaultException)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessReferenceID:" + _DecryptForwardFaultException.Message + "\n");
                // Faults with DecryptForwardFaultException detail keep only their message; both
                // IDs become the local GUID.
                throw new MAGNEFLEXFaultException(_UniqueTransactionID, _UniqueTransactionID, Convert.ToString(107), _DecryptForwardFaultException.Message, null);
            }
            catch (System.Exception _Ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessReferenceID:" + _Ex.Message + "\n");
                // Everything else, including template, configuration, mapping and the code-101
                // authentication fault, leaves with code 107 and the original message.
                throw new MAGNEFLEXFaultException(_UniqueTransactionID, _UniqueTransactionID, Convert.ToString(107), _Ex.Message, null);
            }

            return _response;
        }
        /// <summary>
        /// Sends EMV card data from the smart-card step through the service's ProcessEMVSRED
        /// operation. The fallback indicator and card type from lpSmartCardResponse drive the
        /// template, URL, header, decode and mapping keys; lpPreviousEMVSREDResponse is used only
        /// for a REJECT. Every exception inside the try leaves as a MAGNEFLEXFaultException with
        /// code 107.
        /// </summary>
        public ProcessEMVSREDResponse ProcessEMVSRED(ProcessEMVSREDRequest lpRequest, BLL.RequestSmartCardResponse lpSmartCardResponse, ProcessEMVSREDResponse lpPreviousEMVSREDResponse)
        {
            m_MAGNEFLEXCommon.debugMessage("+ DecryptAndForwardHelper:ProcessEMVSRED\n");
            ProcessEMVSREDResponse _response = new ProcessEMVSREDResponse();

            _response.TransactionOutput = new EMVSREDTransactionOutput();
            // Approval starts false here because the mappers can only set it to true.
            _response.TransactionOutput.IsTransactionApproved = false;
            _response.EMVSREDOutput = new MPPGV3WS.EMVSREDOutput();
            DecryptAndForwardV2WS.ProcessEMVSREDResponse _DANDFResult = new DecryptAndForwardV2WS.ProcessEMVSREDResponse();
            DecryptAndForwardV2WS.ProcessEMVSREDRequest _DANDFRequest = new DecryptAndForwardV2WS.ProcessEMVSREDRequest();

            string _UniqueTransactionID = System.Guid.NewGuid().ToString();

            string _TransactionString = null;

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                _DANDFRequest.EMVSREDInput = new DecryptAndForwardV2WS.EMVSREDInput();
                // The four EMV input fields are copied straight from the smart-card output; unlike
                // the swipe and reference-ID calls, no EncryptedCardSwipe is sent.
                _DANDFRequest.EMVSREDInput.EncryptionType = lpSmartCardResponse.TransactionOutput.EncryptionType;
                _DANDFRequest.EMVSREDInput.NumberOfPaddedBytes = lpSmartCardResponse.TransactionOutput.NumberOfPaddedBytes;
                _DANDFRequest.EMVSREDInput.KSN = lpSmartCardResponse.TransactionOutput.KSN;
                _DANDFRequest.EMVSREDInput.EMVSREDData = lpSmartCardResponse.TransactionOutput.EMVSREDData;
                _DANDFRequest.Authentication = new MAGNEFLEX.Core.DecryptAndForwardV2WS.Authentication();

                if (lpRequest.AdditionalRequestData != null)
                {
                    _DANDFRequest.AdditionalRequestData = lpRequest.AdditionalRequestData;
                }

                bool _UseDefaultAuthentication = true;
                string _strFallBackIndicator = lpSmartCardResponse.TransactionOutput.FallbackIndicator;

                string _strCustomerCode = "";
                string _strUsername = "";
                string _strPassword = "";
                // The same credential rule as the other calls: each AUTHENTICATION entry is
                // parsed, later entries overwrite earlier fields, and only a complete customer
                // code, username and password replaces the defaults.
                if (_DANDFRequest.AdditionalRequestData != null)
                {
                    foreach (KeyValuePair<string, string> _pair in _DANDFRequest.AdditionalRequestData)
                    {
                        if (_pair.Key.ToUpper().Equals("AUTHENTICATION"))
                        {
                            XmlDocument _xmlTemp = new XmlDocument { XmlResolver = null };
                            XmlNode _xmlNodeTemp = null;
                            try
                            {
                                _xmlTemp.LoadXml(_pair.Value);
                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_USERNAME);
                                if (_xmlNodeTemp != null)
                                {
                                    _strUsername = _xmlNodeTemp.InnerText;
                                }

                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_CUSTOMERCODE);
                                if (_xmlNodeTemp != null)
                                {
                                    _strCustomerCode = _xmlNodeTemp.InnerText;
                                }

                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_PASSWORD);
                                if (_xmlNodeTemp != null)
                                {
                                    _strPassword = _xmlNodeTemp.InnerText;
                                }
                            }
                            catch (Exception)
                            {
                                // Raised inside the try, so it leaves the method rewrapped with
                                // code 107.
                                throw new MAGNEFLEXFaultException(null, _UniqueTransactionID, Convert.ToString(101), "Invalid Authentication Data Format", null);
                            }
                        }
                    }
                    if (_strCustomerCode.Length > 0 && _strUsername.Length > 0 && _strPassword.Length > 0)
                    {
                        _UseDefaultAuthentication = false;

                        _DANDFRequest.Authentication.CustomerCode = _strCustomerCode;
                        _DANDFRequest.Authentication.Username = _strUsername;
                        _DANDFRequest.Authentication.Password = _strPassword;
                    }
                }

                if (_UseDefaultAuthentication)
                {
                    _DANDFRequest.Authentication.CustomerCode = DECRYPTANDFORWARD_CUSTOMERCODE;
                    _DANDFRequest.Authentication.Username = DECRYPTANDFORWARD_USERNAME;
                    _DANDFRequest.Authentication.Password = DECRYPTANDFORWARD_PASSWORD;
                }
                // Only a REJECT passes the earlier response on, so other transaction types never
                // read {UniqueID} from a previous reply.
                if (lpRequest.TransactionInput.TransactionType == TransactionType.REJECT)
                {
                    _TransactionString = ProcessEMVSREDTemplate(lpRequest, lpSmartCardResponse, lpPreviousEMVSREDResponse);
                }
                else
                {
                    _TransactionString = ProcessEMVSREDTemplate(lpRequest, lpSmartCardResponse, null);
                }
                m_MAGNEFLEXCommon.debugMessage(":DecryptAndForwardHelper:ProcessEMVSRED:Template\n");
                m_MAGNEFLEXCommon.debugMessage(_TransactionString + "\n");
                m_MAGNEFLEXCommon.debugMessage(":DecryptAndForwardHelper:ProcessEMVSRED:Template\n");

                _DANDFRequest.CustomerTransactionID = _UniqueTransactionID;

                _DANDFRequest.PayloadInfo = new DecryptAndForwardV2WS.PayloadInfo();
                // URL and headers use the fallback indicator and card type, so an EMV fallback can
                // be sent to a different URI with different headers.
                _DANDFRequest.PayloadInfo.Uri = LoadProcessorURL(_strFallBackIndicator, lpSmartCardResponse.TransactionOutput.CardType, MAGNEFLEXFunctionType.PROCESSEMVSRED, lpRequest.TransactionInput.TransactionType);
                _DANDFRequest.PayloadInfo.Payload = _TransactionString;
                _DANDFRequest.PayloadInfo.Headers = ProcessCustomHeaders(_strFallBackIndicator, lpSmartCardResponse.TransactionOutput.CardType, lpRequest.TransactionInput.TransactionType, MAGNEFLEXFunctionType.PROCESSEMVSRED);

                // Demo EMV replies are chosen by function and type only; CardID and IsReplay get
                // fixed demo values, and the reply is mapped without HTML decoding.
                if (DECRYPTANDFORWARD_PROCESSOR_DEMOMODE.ToUpper().Equals("TRUE"))
                {
                    _response.CustomerTransactionID = _UniqueTransactionID;
                    _response.MagTranID = _UniqueTransactionID;
                    _response.TransactionUTCTimestamp = System.DateTime.UtcNow.ToString();
                    _response.EMVSREDOutput.CardID = null;
                    _response.EMVSREDOutput.IsReplay = false;

                    string _strResponse = LoadDemoResponse(_strFallBackIndicator, MAGNEFLEXFunctionType.PROCESSEMVSRED, lpRequest.TransactionInput.TransactionType);
                    if (_strResponse != null)
                    {
                        _response = ProcessEMVSREDResponse(_strFallBackIndicator, lpSmartCardResponse.TransactionOutput.CardType, MAGNEFLEXFunctionType.PROCESSEMVSRED, lpRequest.TransactionInput.TransactionType, _response, _strResponse);
                    }
                }
                else
                {
                    // The service's EMV output supplies CardID, AdditionalOutputData and IsReplay;
                    // the mapped reply fills the transaction fields afterwards and does not touch
                    // these.
                    _DANDFResult = m_DANDFClient.ProcessEMVSRED(_DANDFRequest);
                    _response.CustomerTransactionID = _DANDFResult.CustomerTransactionID;
                    _response.MagTranID = _DANDFResult.MagTranID;
                    _response.EMVSREDOutput.CardID = _DANDFResult.EMVSREDOutput.CardID;
                    _response.EMVSREDOutput.AdditionalOutputData = _DANDFResult.EMVSREDOutput.AdditionalOutputData;
                    _response.EMVSREDOutput.IsReplay = _DANDFResult.EMVSREDOutput.IsReplay;
                    _response.TransactionUTCTimestamp = _DANDFResult.TransactionUTCTimestamp;

                    m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessEMVSRED:+ PayLoad\n");
                    m_MAGNEFLEXCommon.debugMessage(_DANDFResult.PayloadResponse);
                    m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessEMVSRED:- PayLoad\n");
                    // Decode policy as in the other calls, but the setting may be fallback- or
                    // card-specific: absent or TRUE decodes the whole reply, any other value
                    // passes it through.
                    string _CDATAHTMLDecode = GetHtmlDecode(_strFallBackIndicator, lpSmartCardResponse.TransactionOutput.CardType, MAGNEFLEXFunctionType.PROCESSEMVSRED, lpRequest.TransactionInput.TransactionType);
                    if (_CDATAHTMLDecode != null)
                    {
                        if (_CDATAHTMLDecode.ToUpper().Equals("TRUE"))
                        {
                            m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessEMVSRED: PayLoad Decoded\n");
                            _response = this.ProcessEMVSREDResponse(_strFallBackIndicator, lpSmartCardResponse.TransactionOutput.CardType, MAGNEFLEXFunctionType.PROCESSEMVSRED, lpRequest.TransactionInput.TransactionType, _response, System.Web.HttpUtility.HtmlDecode(_DANDFResult.PayloadResponse));
                        }
                        else
                        {
                            _response = this.ProcessEMVSREDResponse(_strFallBackIndicator, lpSmartCardResponse.TransactionOutput.CardType, MAGNEFLEXFunctionType.PROCESSEMVSRED, lpRequest.TransactionInput.TransactionType, _response, _DANDFResult.PayloadResponse);
                        }
                    }
                    else
                    {
                        _response = this.ProcessEMVSREDResponse(_strFallBackIndicator, lpSmartCardResponse.TransactionOutput.CardType, MAGNEFLEXFunctionType.PROCESSEMVSRED, lpRequest.TransactionInput.TransactionType, _response, System.Web.HttpUtility.HtmlDecode(_DANDFResult.PayloadResponse));
                    }
                }
            }
            catch (FaultException<MAGNEFLEXException> _MAGNEFLEXEx)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessEMVSRED:" + _MAGNEFLEXEx.Message + "\n");
                // Keeps the MagTranID and CustomerTransactionID from the fault detail; the
                // handlers after it use the local GUID for both.
                throw new MAGNEFLEXFaultException(_MAGNEFLEXEx.Detail.MagTranID, _MAGNEFLEXEx.Detail.CustomerTransactionID, Convert.ToString(107), _MAGNEFLEXEx.Message, null);
            }
            catch (FaultException<DecryptForwardFaultException> _DecryptForwardFaultException)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessEMVSRED:" + _DecryptForwardFaultException.Message + "\n");
                throw new MAGNEFLEXFaultException(_UniqueTransactionID, _UniqueTransactionID, Convert.ToString(107), _DecryptForwardFaultException.Message, null);
            }
            catch (System.Exception _Ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessEMVSRED:" + _Ex.Message + "\n");
                // All other failures, including a missing demo-mode setting or the code-101
                // authentication fault, leave with code 107.
                throw new MAGNEFLEXFaultException(_UniqueTransactionID, _UniqueTransactionID, Convert.ToString(107), _Ex.Message, null);
            }

            return _response;
        }
        /// <summary>
        /// Forwards a swipe: the encrypted track, device and MagnePrint fields come from the
        /// earlier card-swipe response, and the payload from ProcessCardSwipeTemplate. Keys are
        /// built for CARDSWIPE with no fallback indicator or card type. Returns a new response;
        /// every exception inside the try leaves as a MAGNEFLEXFaultException with code 107.
        /// </summary>
        public ProcessCardSwipeResponse ProcessCardSwipe(BLL.RequestCardSwipeResponse lpCardSwipeResponse, ProcessCardSwipeRequest lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ DecryptAndForward:ProcessCardSwipe\n");
            DecryptAndForwardV2WS.ProcessCardSwipeResponse _DANDFResult = new DecryptAndForwardV2WS.ProcessCardSwipeResponse();
            _DANDFResult.CardSwipeOutput = new DecryptAndForwardV2WS.CardSwipeOutput();
            ProcessCardSwipeResponse _response = new ProcessCardSwipeResponse();
            _response.TransactionOutput = new CardSwipeTransactionOutput();
            _response.CardSwipeOutput = new CardSwipeOutput();

            DecryptAndForwardV2WS.ProcessCardSwipeRequest _DANDFRequest = new DecryptAndForwardV2WS.ProcessCardSwipeRequest();

            string _UniqueTransactionID = System.Guid.NewGuid().ToString();

            string _TransactionString = null;

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The template is built before credentials are read, so a missing template ends
                // the call first.
                _TransactionString = ProcessCardSwipeTemplate(lpRequest);

                _DANDFRequest.PayloadInfo = new DecryptAndForwardV2WS.PayloadInfo();
                _DANDFRequest.PayloadInfo.Uri = LoadProcessorURL(null, null, MAGNEFLEXFunctionType.PROCESSCARDSWIPE, lpRequest.TransactionInput.TransactionType);
                _DANDFRequest.PayloadInfo.Payload = _TransactionString;
                _DANDFRequest.PayloadInfo.Headers = ProcessCustomHeaders(null, null, lpRequest.TransactionInput.TransactionType, MAGNEFLEXFunctionType.PROCESSCARDSWIPE);

                _DANDFRequest.EncryptedCardSwipe = new DecryptAndForwardV2WS.EncryptedCardSwipe();
                // lpCardSwipeResponse, its TransactionOutput and CardSwipeOutput must be non-null;
                // a null one throws here and becomes a code-107 fault.
                _DANDFRequest.EncryptedCardSwipe.Track1 = lpCardSwipeResponse.TransactionOutput.CardSwipeOutput.Track1;
                _DANDFRequest.EncryptedCardSwipe.Track2 = lpCardSwipeResponse.TransactionOutput.CardSwipeOutput.Track2;
                _DANDFRequest.EncryptedCardSwipe.Track3 = lpCardSwipeResponse.TransactionOutput.CardSwipeOutput.Track3;
                _DANDFRequest.EncryptedCardSwipe.DeviceSN = lpCardSwipeResponse.TransactionOutput.CardSwipeOutput.DeviceSN;
                _DANDFRequest.EncryptedCardSwipe.KSN = lpCardSwipeResponse.TransactionOutput.CardSwipeOutput.KSN;
                _DANDFRequest.EncryptedCardSwipe.MagnePrint = lpCardSwipeResponse.TransactionOutput.CardSwipeOutput.MagnePrint;
                _DANDFRequest.EncryptedCardSwipe.MagnePrintStatus = lpCardSwipeResponse.TransactionOutput.CardSwipeOutput.MagnePrintStatus;
                _DANDFRequest.Authentication = new DecryptAndForwardV2WS.Authentication();

                if (lpRequest.AdditionalRequestData != null)
                {
                    _DANDFRequest.AdditionalRequestData = lpRequest.AdditionalRequestData;
                }

                bool _UseDefaultAuthentication = true;

                string _strCustomerCode = "";
                string _strUsername = "";
                string _strPassword = "";
                if (_DANDFRequest.AdditionalRequestData != null)
                {
                    foreach (KeyValuePair<string, string> _pair in _DANDFRequest.AdditionalRequestData)
                    {
                        // AUTHENTICATION is matched in any letter case, and every matching pair is
                        // parsed; later pairs overwrite fields found earlier.
                        if (_pair.Key.ToUpper().Equals("AUTHENTICATION"))
                        {
                            XmlDocument _xmlTemp = new XmlDocument { XmlResolver = null };
                            XmlNode _xmlNodeTemp = null;
                            try
                            {

                                _xmlTemp.LoadXml(_pair.Value);
                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_USERNAME);
                                if (_xmlNodeTemp != null)
                                {
                                    _strUsername = _xmlNodeTemp.InnerText;
                                }

                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_CUSTOMERCODE);
                                if (_xmlNodeTemp != null)
                                {
                                    _strCustomerCode = _xmlNodeTemp.InnerText;
                                }

                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_PASSWORD);
                                if (_xmlNodeTemp != null)
                                {
                                    _strPassword = _xmlNodeTemp.InnerText;
                                }
                            }
                            catch (Exception)
                            {
                                throw new MAGNEFLEXFaultException(null, _UniqueTransactionID, Convert.ToString(101), "Invalid Authentication Data Format", null);
                            }
                        }
                    }
                    // Partial request credentials are ignored; all three default settings are then
                    // sent.
                    if (_strCustomerCode.Length > 0 && _strUsername.Length > 0 && _strPassword.Length > 0)
                    {
                        _UseDefaultAuthentication = false;

                        _DANDFRequest.Authentication.CustomerCode = _strCustomerCode;
                        _DANDFRequest.Authentication.Username = _strUsername;
                        _DANDFRequest.Authentication.Password = _strPassword;
                    }
                }

                if (_UseDefaultAuthentication)
                {
                    _DANDFRequest.Authentication.CustomerCode = DECRYPTANDFORWARD_CUSTOMERCODE;
                    _DANDFRequest.Authentication.Username = DECRYPTANDFORWARD_USERNAME;
                    _DANDFRequest.Authentication.Password = DECRYPTANDFORWARD_PASSWORD;
                }

                _DANDFRequest.CustomerTransactionID = _UniqueTransactionID;

                // Demo swipes report CardID null, IsReplay false and the configured demo
                // MagnePrint score, converted with the current culture.
                if (DECRYPTANDFORWARD_PROCESSOR_DEMOMODE.ToUpper().Equals("TRUE"))
                {
                    _response.CustomerTransactionID = _UniqueTransactionID;
                    _response.MagTranID = _UniqueTransactionID;
                    _response.TransactionUTCTimestamp = System.DateTime.UtcNow.ToString();
                    _response.CardSwipeOutput.CardID = null;
                    _response.CardSwipeOutput.IsReplay = false;
                    _response.CardSwipeOutput.MagnePrintScore = Convert.ToDecimal(DECRYPTANDFORWARD_DEMO_MAGNEPRINT_SCORE);

                    string _strResponse = LoadDemoResponse(null, MAGNEFLEXFunctionType.PROCESSCARDSWIPE, lpRequest.TransactionInput.TransactionType);
                    if (_strResponse != null)
                    {
                        _response = ProcessCardSwipeResponse(MAGNEFLEXFunctionType.PROCESSCARDSWIPE, lpRequest.TransactionInput.TransactionType, _response, _strResponse);
                    }
                }
                else
                {
                    // CardID, IsReplay, MagnePrintScore and AdditionalOutputData come from the
                    // service's swipe output; the processor payload is mapped afterwards and only
                    // fills TransactionOutput.
                    _DANDFResult = m_DANDFClient.ProcessCardSwipe(_DANDFRequest);
                    _response.CustomerTransactionID = _DANDFResult.CustomerTransactionID;
                    _response.MagTranID = _DANDFResult.MagTranID;
                    _response.TransactionUTCTimestamp = _DANDFResult.TransactionUTCTimestamp;
                    _response.CardSwipeOutput.CardID = _DANDFResult.CardSwipeOutput.CardID;
                    _response.CardSwipeOutput.IsReplay = _DANDFResult.CardSwipeOutput.IsReplay;
                    _response.CardSwipeOutput.MagnePrintScore = _DANDFResult.CardSwipeOutput.MagnePrintScore;
                    _response.CardSwipeOutput.AdditionalOutputData = _DANDFResult.CardSwipeOutput.AdditionalOutputData;

                    // An absent decode setting or TRUE decodes the whole reply before mapping; any
                    // other value maps it unchanged.
                    string _CDATAHTMLDecode = GetHtmlDecode(null, null, MAGNEFLEXFunctionType.PROCESSCARDSWIPE, lpRequest.TransactionInput.TransactionType);
                    if (_CDATAHTMLDecode != null)
                    {
                        if (_CDATAHTMLDecode.ToUpper().Equals("TRUE"))
                        {
                            m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessCardSwipe: PayLoad Decoded\n");
                            _response = this.ProcessCardSwipeResponse(MAGNEFLEXFunctionType.PROCESSCARDSWIPE, lpRequest.TransactionInput.TransactionType, _response, System.Web.HttpUtility.HtmlDecode(_DANDFResult.PayloadResponse));
                        }
                        else
                        {
                            _response = this.ProcessCardSwipeResponse(MAGNEFLEXFunctionType.PROCESSCARDSWIPE, lpRequest.TransactionInput.TransactionType, _response, _DANDFResult.PayloadResponse);
                        }
                    }
                    else
                    {
                        _response = this.ProcessCardSwipeResponse(MAGNEFLEXFunctionType.PROCESSCARDSWIPE, lpRequest.TransactionInput.TransactionType, _response, System.Web.HttpUtility.HtmlDecode(_DANDFResult.PayloadResponse));
                    }
                }
            }
            catch (FaultException<MAGNEFLEXException> _MAGNEFLEXEx)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForward:ProcessCardSwipe:" + _MAGNEFLEXEx.Message + "\n");
                // Keeps the IDs from the fault detail; the later handlers report the local GUID
                // for both.
                throw new MAGNEFLEXFaultException(_MAGNEFLEXEx.Detail.MagTranID, _MAGNEFLEXEx.Detail.CustomerTransactionID, Convert.ToString(107), _MAGNEFLEXEx.Message, null);
            }
            catch (FaultException<DecryptForwardFaultException> _DecryptForwardFaultException)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForward:ProcessCardSwipe:" + _DecryptForwardFaultException.Message + "\n");
                throw new MAGNEFLEXFaultException(_UniqueTransactionID, _UniqueTransactionID, Convert.ToString(107), _DecryptForwardFaultException.Message, null);
            }
            catch (System.Exception _Ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForward:ProcessCardSwipe" + _Ex.Message + "\n");
                // All remaining failures, the code-101 authentication fault included, leave with
                // code 107.
                throw new MAGNEFLEXFaultException(_UniqueTransactionID, _UniqueTransactionID, Convert.ToString(107), _Ex.Message, null);
            }

            m_MAGNEFLEXCommon.debugMessage("- DecryptAndForward:ProcessCardSwipe\n");
            return _response;
        }
        /// <summary>
        /// Forwards a manually entered card through the same ProcessCardSwipe operation, taking
        /// tracks, device serial and KSN from the manual-card response. MagnePrint and
        /// MagnePrintStatus are not taken from that response but set to fixed literals. The
        /// service's CardSwipeOutput fields are copied into ManualCardOutput, and every exception
        /// inside the try leaves with code 107.
        /// </summary>
        public ProcessManualCardResponse ProcessManualCard(BLL.RequestManualCardResponse lpManualCardResponse, ProcessManualCardRequest lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ DecryptAndForward:ProcessManualCard\n");
            DecryptAndForwardV2WS.ProcessCardSwipeResponse _DANDFResult = new DecryptAndForwardV2WS.ProcessCardSwipeResponse();
            _DANDFResult.CardSwipeOutput = new DecryptAndForwardV2WS.CardSwipeOutput();
            ProcessManualCardResponse _response = new ProcessManualCardResponse();
            _response.TransactionOutput = new ManualCardTransactionOutput();
            _response.ManualCardOutput = new ManualCardOutput();

            DecryptAndForwardV2WS.ProcessCardSwipeRequest _DANDFRequest = new DecryptAndForwardV2WS.ProcessCardSwipeRequest();

            string _UniqueTransactionID = System.Guid.NewGuid().ToString();

            string _TransactionString = null;

            try
            {
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Template first, so a missing manual-card template ends the call before
                // credentials or card data are handled.
                _TransactionString = ProcessManualCardTemplate(lpRequest);

                _DANDFRequest.PayloadInfo = new DecryptAndForwardV2WS.PayloadInfo();
                _DANDFRequest.PayloadInfo.Uri = LoadProcessorURL(null, null, MAGNEFLEXFunctionType.PROCESSMANUALCARD, lpRequest.TransactionInput.TransactionType);
                _DANDFRequest.PayloadInfo.Payload = _TransactionString;
                _DANDFRequest.PayloadInfo.Headers = ProcessCustomHeaders(null, null, lpRequest.TransactionInput.TransactionType, MAGNEFLEXFunctionType.PROCESSMANUALCARD);

                _DANDFRequest.EncryptedCardSwipe = new DecryptAndForwardV2WS.EncryptedCardSwipe();
                // lpManualCardResponse, its TransactionOutput and ManualCardOutput must be
                // non-null; a null one throws here and becomes a code-107 fault.
                _DANDFRequest.EncryptedCardSwipe.Track1 = lpManualCardResponse.TransactionOutput.ManualCardOutput.Track1;
                _DANDFRequest.EncryptedCardSwipe.Track2 = lpManualCardResponse.TransactionOutput.ManualCardOutput.Track2;
                _DANDFRequest.EncryptedCardSwipe.Track3 = lpManualCardResponse.TransactionOutput.ManualCardOutput.Track3;
                _DANDFRequest.EncryptedCardSwipe.DeviceSN = lpManualCardResponse.TransactionOutput.ManualCardOutput.DeviceSN;
                _DANDFRequest.EncryptedCardSwipe.KSN = lpManualCardResponse.TransactionOutput.ManualCardOutput.KSN;
                _DANDFRequest.EncryptedCardSwipe.MagnePrint = "0000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000";
                _DANDFRequest.EncryptedCardSwipe.MagnePrintStatus = "0000";
                _DANDFRequest.Authentication = new DecryptAndForwardV2WS.Authentication();
                if (lpRequest.AdditionalRequestData != null)
                {
                    _DANDFRequest.AdditionalRequestData = lpRequest.AdditionalRequestData;
                }
                bool _UseDefaultAuthentication = true;

                string _strCustomerCode = "";
                string _strUsername = "";
                string _strPassword = "";
                // Credentials follow the same rule as the other calls: a complete customer code,
                // username and password from AUTHENTICATION entries, else the three defaults.
                if (_DANDFRequest.AdditionalRequestData != null)
                {
                    foreach (KeyValuePair<string, string> _pair in _DANDFRequest.AdditionalRequestData)
                    {
                        if (_pair.Key.ToUpper().Equals("AUTHENTICATION"))
                        {
                            XmlDocument _xmlTemp = new XmlDocument { XmlResolver = null };
                            XmlNode _xmlNodeTemp = null;
                            try
                            {
                                _xmlTemp.LoadXml(_pair.Value);
                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_USERNAME);
                                if (_xmlNodeTemp != null)
                                {
                                    _strUsername = _xmlNodeTemp.InnerText;
                                }

                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_CUSTOMERCODE);
                                if (_xmlNodeTemp != null)
                                {
                                    _strCustomerCode = _xmlNodeTemp.InnerText;
                                }

                                _xmlNodeTemp = _xmlTemp.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_PASSWORD);
                                if (_xmlNodeTemp != null)
                                {
                                    _strPassword = _xmlNodeTemp.InnerText;
                                }
                            }
                            catch (Exception)
                            {
                                throw new MAGNEFLEXFaultException(null, _UniqueTransactionID, Convert.ToString(101), "Invalid Authentication Data Format", null);
                            }
                        }
                    }
                    if (_strCustomerCode.Length > 0 && _strUsername.Length > 0 && _strPassword.Length > 0)
                    {
                        _UseDefaultAuthentication = false;

                        _DANDFRequest.Authentication.CustomerCode = _strCustomerCode;
                        _DANDFRequest.Authentication.Username = _strUsername;
                        _DANDFRequest.Authentication.Password = _strPassword;
                    }
                }
                if (_UseDefaultAuthentication)
                {
                    _DANDFRequest.Authentication.CustomerCode = DECRYPTANDFORWARD_CUSTOMERCODE;
                    _DANDFRequest.Authentication.Username = DECRYPTANDFORWARD_USERNAME;
                    _DANDFRequest.Authentication.Password = DECRYPTANDFORWARD_PASSWORD;
                }
                _DANDFRequest.CustomerTransactionID = _UniqueTransactionID;

                // Demo manual entries report CardID null, IsReplay false and the demo MagnePrint
                // score; the demo reply is mapped without HTML decoding.
                if (DECRYPTANDFORWARD_PROCESSOR_DEMOMODE.ToUpper().Equals("TRUE"))
                {
                    _response.CustomerTransactionID = _UniqueTransactionID;
                    _response.MagTranID = _UniqueTransactionID;
                    _response.TransactionUTCTimestamp = System.DateTime.UtcNow.ToString();
                    _response.ManualCardOutput.CardID = null;
                    _response.ManualCardOutput.IsReplay = false;
                    _response.ManualCardOutput.MagnePrintScore = Convert.ToDecimal(DECRYPTANDFORWARD_DEMO_MAGNEPRINT_SCORE);

                    string _strResponse = LoadDemoResponse(null, MAGNEFLEXFunctionType.PROCESSMANUALCARD, lpRequest.TransactionInput.TransactionType);
                    if (_strResponse != null)
                    {
                        _response = ProcessManualCardResponse(MAGNEFLEXFunctionType.PROCESSMANUALCARD, lpRequest.TransactionInput.TransactionType, _response, _strResponse);
                    }

                }
                else
                {
                    // The swipe operation's output is copied into ManualCardOutput before the
                    // payload mapping fills TransactionOutput.
                    _DANDFResult = m_DANDFClient.ProcessCardSwipe(_DANDFRequest);
                    _response.CustomerTransactionID = _DANDFResult.CustomerTransactionID;
                    _response.MagTranID = _DANDFResult.MagTranID;
                    _response.TransactionUTCTimestamp = _DANDFResult.TransactionUTCTimestamp;
                    _response.ManualCardOutput.CardID = _DANDFResult.CardSwipeOutput.CardID;
                    _response.ManualCardOutput.IsReplay = _DANDFResult.CardSwipeOutput.IsReplay;
                    _response.ManualCardOutput.MagnePrintScore = _DANDFResult.CardSwipeOutput.MagnePrintScore;
                    _response.ManualCardOutput.AdditionalOutputData = _DANDFResult.CardSwipeOutput.AdditionalOutputData;

                    // An absent decode setting or TRUE decodes the reply; any other configured
                    // value maps it as received.
                    string _CDATAHTMLDecode = GetHtmlDecode(null, null, MAGNEFLEXFunctionType.PROCESSMANUALCARD, lpRequest.TransactionInput.TransactionType);
                    if (_CDATAHTMLDecode != null)
                    {
                        if (_CDATAHTMLDecode.ToUpper().Equals("TRUE"))
                        {
                            m_MAGNEFLEXCommon.debugMessage("- DecryptAndForwardHelper:ProcessManualCard: PayLoad Decoded\n");
                            _response = this.ProcessManualCardResponse(MAGNEFLEXFunctionType.PROCESSMANUALCARD, lpRequest.TransactionInput.TransactionType, _response, System.Web.HttpUtility.HtmlDecode(_DANDFResult.PayloadResponse));
                        }
                        else
                        {
                            _response = this.ProcessManualCardResponse(MAGNEFLEXFunctionType.PROCESSMANUALCARD, lpRequest.TransactionInput.TransactionType, _response, _DANDFResult.PayloadResponse);
                        }
                    }
                    else
                    {
                        _response = this.ProcessManualCardResponse(MAGNEFLEXFunctionType.PROCESSMANUALCARD, lpRequest.TransactionInput.TransactionType, _response, System.Web.HttpUtility.HtmlDecode(_DANDFResult.PayloadResponse));
                    }
                }
            }
            catch (FaultException<MAGNEFLEXException> _MAGNEFLEXEx)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForward:ProcessManualCard:" + _MAGNEFLEXEx.Message + "\n");
                // Keeps the IDs from the fault detail; the other handlers use the local GUID for
                // both.
                throw new MAGNEFLEXFaultException(_MAGNEFLEXEx.Detail.MagTranID, _MAGNEFLEXEx.Detail.CustomerTransactionID, Convert.ToString(107), _MAGNEFLEXEx.Message, null);
            }
            catch (FaultException<DecryptForwardFaultException> _DecryptForwardFaultException)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForward:ProcessManualCard" + _DecryptForwardFaultException.Message + "\n");
                throw new MAGNEFLEXFaultException(_UniqueTransactionID, _UniqueTransactionID, Convert.ToString(107), _DecryptForwardFaultException.Message, null);
            }
            catch (System.Exception _Ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- DecryptAndForward:ProcessManualCard" + _Ex.Message + "\n");
                // Any other failure, including the code-101 authentication fault, leaves with code
                // 107 and the original message.
                throw new MAGNEFLEXFaultException(_UniqueTransactionID, _UniqueTransactionID, Convert.ToString(107), _Ex.Message, null);
            }
            m_MAGNEFLEXCommon.debugMessage("- DecryptAndForward:ProcessManualCard\n");

            return _response;
        }
    }
}
