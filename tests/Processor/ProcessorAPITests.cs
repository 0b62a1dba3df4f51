using System;
using System.Configuration;
using System.IO;
using System.Xml.Linq;
using RENTEREL.Processor;
using Xunit;

namespace MAGNEFLEX.Tests.Processor
{
    public class ProcessorAPITests
    {
        const string TAG_LIST_KEY = "DECRYPTANDFORWARD_PROCESSOR_RESPONSE_TAG_REMOVE_LIST";

        static string Flat(string lXml)
        {
            return XElement.Parse(lXml).ToString(SaveOptions.DisableFormatting);
        }

        // Under Mono, the first HTML decoding in an AppDomain that is not the process's first swaps
        // in System.Web's configuration, whose appSettings are empty (and writable). Cleanup* always
        // decode, so they run in their own AppDomain, and the other tests keep their appSettings.
        static void Isolated(CrossAppDomainDelegate lBody)
        {
            AppDomain lDomain = AppDomain.CreateDomain("ProcessorAPITests", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                lDomain.DoCallBack(lBody);
            }
            finally
            {
                AppDomain.Unload(lDomain);
            }
        }

        [Fact]
        public void CleanupResponseXmlKeepsMarkupRemovesListedTagsAndNamespaces()
        {
            Isolated(() =>
            {
                var lApi = new ProcessorAPI();
                string lListFile = "ProcessorAPITests.TagRemoveList.txt";
                File.WriteAllText(Path.Combine(lApi.getAssemblyDirectory(), lListFile), "<Junk/>\n\n<Extra>1</Extra>\n");
                // One decoding first, so the key is set in the configuration CleanupResponse reads.
                lApi.CleanupResponse("a&amp;b", "JSON");
                ConfigurationManager.AppSettings[TAG_LIST_KEY] = lListFile;

                // With '&' (HTML-encoded): form text around the pieces goes; a removal that forms
                // the tag again is repeated.
                string lResponse = "status=1&amp;<g:Response xmlns:g=\"urn:gw\"><g:Status>00</g:Status><Ju<Junk/>nk/><Extra>1</Extra></g:Response>code=7&amp;tail=2";
                Assert.Equal("<Response><Status>00</Status></Response>", Flat(lApi.CleanupResponse(lResponse, "XML")));

                // Without '&': the raw input gets the same tag and namespace removal.
                Assert.Equal("<Response><Status>00</Status></Response>", Flat(lApi.CleanupResponse("<Response xmlns=\"urn:gw\"><Status>00</Status><Junk/></Response>", "XML")));

                // Not XML: only the tags are removed.
                Assert.Equal("not xml ", lApi.CleanupResponse("not xml <Junk/>", "XML"));
            });
        }

        [Fact]
        public void CleanupResponseJsonTakesEverythingAfterTheFirstAmpersand()
        {
            Isolated(() =>
            {
                var lApi = new ProcessorAPI();
                Assert.Equal("{\"k\":\"a&b\"}", lApi.CleanupResponse(" status=1&amp;{&quot;k&quot;:&quot;a&amp;b&quot;} ", "JSON"));
                Assert.Equal("", lApi.CleanupResponse("{\"k\":1}", "JSON"));
            });
        }

        [Fact]
        public void CleanupRequestJoinsMarkupPiecesOnlyWhenThereIsAnAmpersand()
        {
            Isolated(() =>
            {
                var lApi = new ProcessorAPI();
                Assert.Equal("<Request><Amount>1.00</Amount></Request>", Flat(lApi.CleanupRequest("<r:Request xmlns:r=\"urn:r\"><r:Amount>1.00</r:Amount></r:Request>&amp;user=x")));
                string lPlain = "<r:Request xmlns:r=\"urn:r\"><r:Amount>1.00</r:Amount></r:Request>";
                Assert.Equal(lPlain, lApi.CleanupRequest(lPlain));
            });
        }

        [Fact]
        public void RemoveAllNamespacesKeepsLeafAttributesOnlyAndPassesNonXmlThrough()
        {
            var lApi = new ProcessorAPI();
            Assert.Equal("<a><b k=\"v\">x</b></a>", Flat(lApi.RemoveAllNamespaces("<p:a xmlns:p=\"urn:p\" id=\"1\">text<p:b k=\"v\">x</p:b></p:a>")));
            Assert.Equal("<a><b>", lApi.RemoveAllNamespaces("<a><b>"));
        }
    }
}
