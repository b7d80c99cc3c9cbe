namespace Zenvibex.ObraNia.ChargingStation.Common.Resources
{
    /// <summary>
    /// The texts the station shows, in one language.
    /// </summary>
    public class LanguageRes
    {
        private string _cultureName;
        private string _fullLcd_StationNotWorking;

        public string CultureName
        {
            get { return _cultureName; }
        }

        public string FullLcd_StationNotWorking
        {
            get { return _fullLcd_StationNotWorking; }
        }

        /// <summary>
        /// The station's default language, English.
        /// </summary>
        public static LanguageRes GetDefaultLanguage()
        {
            LanguageRes language = new LanguageRes();
            language._cultureName = "en-GB";
            language._fullLcd_StationNotWorking = "Station not working";
            return language;
        }
    }
}
