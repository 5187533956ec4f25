/*
 * Collects agency and agent details from the current Galileo factory into settable properties, and
 * also offers JSON serialization and byte-to-file helpers. GetAgencyInformation only assigns
 * properties whose source object exists. Values from an earlier call stay in place when the
 * factory, session or agency information is missing.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Travelport.TravelData;
using Travelport.TravelData.Factory;
using Travelport.Smartpoint.Helpers.PNR;
using Travelport.Smartpoint.Helpers.UI;

namespace Lorrefen.TravMis.Common
{
    public class Utils
    {
        public string AgencyName { get; set; }
        public string AgencyNumber { get; set; }
        public string AgencyAddress { get; set; }
        public string AgencyCity { get; set; }
        public string AgencyCountry { get; set; }
        public string AgencyCountryCode { get; set; }
        public string AgencyId { get; set; }
        public string AgencyPCC { get; set; }
        public string AgentId { get; set; }
        public string AgentInitials { get; set; }

        public void GetAgencyInformation()
        {

            // Lets get us the factory first
            GalileoDesktopFactory factory = Helper.GetDesktopFactory();
            // Without a factory nothing is touched, so earlier values remain.
            if (factory == null) return;


            // Get PCC and populate whatever is not available
            AgencyPCC = factory.Pcc;
            SessionInformation sessionInfo = factory.GetSessionInformation();
            if (sessionInfo != null)
            {
                SessionAreaInformation activeArea = sessionInfo.ActiveArea;
                if (activeArea != null)
                {
                    AgentInitials = activeArea.AgentInitials;
                    AgentId = activeArea.SignOnIdentifier;
                    // SignOnCity is used only when factory.Pcc is null or empty; a whitespace-only
                    // Pcc is kept.
                    if (string.IsNullOrEmpty(AgencyPCC))
                        AgencyPCC = activeArea.SignOnCity;
                }
            }

            // Read independently of the session, so agency fields can fill in even when there is
            // no active area.
            AgencyInformation agencyInfo = factory.GetAgencyInformation();

            if (agencyInfo != null)
            {
                AgencyAddress = agencyInfo.Address;
                AgencyNumber = agencyInfo.AgencyAccountNumber;
                AgencyId = agencyInfo.Identifier;
                AgencyName = agencyInfo.Name;
                AgencyCity = agencyInfo.City;

                // Without a country object, AgencyCountry and AgencyCountryCode keep their earlier
                // values.
                if (agencyInfo.Country != null)
                {
                    AgencyCountry = agencyInfo.Country.Name;
                    // ISO code property name can differ across Travelport.TravelData versions
                    // (IsoCodeAlpha2 / IsoCode / Code). Use reflection so we compile against any.
                    AgencyCountryCode = ReflectStr(agencyInfo.Country, "IsoCodeAlpha2");
                }

            }
        }

        /// <summary>Read a string property via reflection; returns null on any failure.</summary>
        private static string ReflectStr(object obj, string propName)
        {
            if (obj == null) return null;
            try
            {
                // A missing property gives null. Any exception, including an ambiguous match or a
                // throwing getter, is caught and also gives null.
                var p = obj.GetType().GetProperty(propName);
                var v = p != null ? p.GetValue(obj, null) : null;
                return v != null ? v.ToString() : null;
            }
            catch { return null; }
        }

        public string SerializeJsonObject(Object obj)
        {
            // Reference loops are skipped instead of raising an error, and no $type metadata is
            // written.
            return JsonConvert.SerializeObject(obj, Formatting.Indented, new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    TypeNameHandling = TypeNameHandling.None 
                });
        }

        public Boolean ByteArrayToFile(string fileName, byte[] byteArray)
        {
            try
            {
                // FileMode.Create overwrites an existing file. Any failure, including a null
                // array, is shown to the user as the full exception text, and the method returns
                // false.
                using (var fs = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    fs.Write(byteArray, 0, byteArray.Length);
                    fs.Close();
                    return true;
                }
            }
            catch (Exception exp)
            {
                Helper.ShowMessageBox(exp.ToString());
            }
            return false;
        }
    }
}
