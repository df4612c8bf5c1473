// Заглушка (stand-in) клиента лицензий stigzler.support.wcLicenseManagerNet: сервер лицензий здесь недоступен.
// Она ни с кем не связывается и всегда отказывает: никакой ключ, настройка или тест не дают ей подтвердить лицензию.
using System;
using System.Collections.Generic;
using System.Net;

namespace stigzler.support.wcLicenseManagerNet
{
    public enum LicenseRequestType { CheckLicenseValidity, Activate, ViewLicense, Edit }

    public enum LicenseStatus { Activated }

    public class License
    {
        public string LicenseKey { get; set; }
        public LicenseStatus Status { get; set; }
        public int? TimesActivated { get; set; }
        public int? TimesActivatedMax { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int? ValidFor { get; set; }
    }

    public class LicenseRequestOutcome
    {
        public bool APIReturnedSuccess { get; internal set; }
        public WebException WebClientException { get; internal set; }
        public List<License> Licences { get; } = new List<License>();
    }

    public class LicenseManagerApiInterface
    {
        public LicenseManagerApiInterface(string url, string consumerKey, string consumerSecret) { }

        /// <summary>
        /// Never contacts a server; every request fails with a WebException, unlike the real
        /// client.
        /// </summary>
        public LicenseRequestOutcome LicenseRequest(LicenseRequestType type, string key, License license = null) =>
            new LicenseRequestOutcome
            {
                APIReturnedSuccess = false,
                WebClientException = new WebException("Сервер лицензий отказал: лицензия не подтверждена.")
            };
    }
}
