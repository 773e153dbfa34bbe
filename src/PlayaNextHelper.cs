/*
 * Decides whether to present a partner offer: it queries a remote service with the ecomm id, reads
 * the returned flags, then asks the Playa SDK for an offer for the country taken from the language
 * code. The outcome is kept in static properties, so once an offer has been presented, later calls
 * return true at once. Any exception gives false.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using net = System.Net;

namespace Bootstrap
{
    class PlayaNextHelper
    {
        public static bool Allowed { get; private set; } = false;
        public static string OfferXaml { get; private set; } = null;
        public static bool IsFinished { get; private set; } = false;

        private static string talneniaSvcEventURL = "http://svc.vendor.example/__svc/EntitlementService/api/xml?ecomm={0}";

        public static bool OfferChromeAvailable(string ecommId, string langCode, string ip = null)
        {
            // Only a presented offer sets Allowed, so only that case takes this early return.
            if (Allowed && OfferXaml != null)
                return true;

            // The country is the text after the first hyphen, upper-cased: "en-us" gives "US".
            // With no hyphen IndexOf returns -1, so "de" gives "DE".
            string country = langCode.Substring(langCode.IndexOf('-') + 1).ToUpper();
            string smProduct = "systemmechanic";
            try
            {
                var httpRequest = net.WebRequest.Create(string.Format(talneniaSvcEventURL, ecommId)) as net.HttpWebRequest;
                httpRequest.ContentType = "application/text";
                httpRequest.Method = "GET";

                Command.AppendToLog(string.Format("Preparing Chrome API Call: {0}", httpRequest.Address.ToString()));

                using (var reader = new System.IO.StreamReader(((net.HttpWebResponse)httpRequest.GetResponse()).GetResponseStream()))
                {
                    var resp = reader.ReadToEnd();
                    Command.AppendToLog(string.Format("Chrome API Response: {0}", resp));
                    // Each child of the root becomes a name/value pair; a repeated element name
                    // makes ToDictionary throw, which the catch turns into false.
                    var dict = XDocument.Parse(resp).Root.Elements()
                               .ToDictionary(n => n.Name.LocalName,
                                             n => n.Value);

                    if (dict.ContainsKey("ecomm_chrome_allowed") && dict.ContainsKey("country_chrome_allowed"))
                    {
                        PlayaSDK.Offers.Initialize("<PLAYA_APP_ID>");

                        PlayaSDK.OfferInfo result = PlayaSDK.Offers.LoadOffer(smProduct, country, false);
                        
                        if(!result.IsEligibleOffer)
                            return false;

                        // OfferXaml is kept even when the flags below are not both "True"; Allowed
                        // then stays false, so the early return above does not apply.
                        OfferXaml = result.ActiveOffer.xaml;

                        // The comparison is exact and case-sensitive, so "true" fails.
                        if (dict["ecomm_chrome_allowed"] == "True" && dict["country_chrome_allowed"] == "True")
                        {
                            PlayaSDK.Offers.PresentOffer();
                            Allowed = true;
                            return true;
                        }
                    }
                    // Only reached when a key is missing or a flag fails; an ineligible offer
                    // returns earlier without setting IsFinished.
                    IsFinished = true;
                    return false;
                }
            }
            catch
            {
                // Network, parse and SDK failures all report no offer and leave IsFinished
                // unchanged.
                return false;
            }
        }
    }
}
