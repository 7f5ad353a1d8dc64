/*
 * Collects the CA and CRL URL lists for one named environment by splitting semicolon-separated
 * strings into two lists of non-empty entries. Extract builds a new instance and throws on null
 * input. An empty string only logs a warning. Every other piece goes through the Add methods,
 * which drop empty pieces.
 */
using System;
using System.Collections.Generic;

namespace GalviNia
{
    public class CryptEnvironment
    {
        /// <summary>
        /// Without a name, a fresh GUID string is used, so each such instance gets its own name.
        /// </summary>
        public CryptEnvironment()
        {
            this.CaName = Guid.NewGuid().ToString();
        }

        public CryptEnvironment(string caname)
        {
            this.CaName = caname;
        }

        public string CaName { get; private set; }

        public List<string> CaCertList { get; private set; } = new List<string>();

        public List<string> CrlCertList { get; private set; } = new List<string>() ;

        /// <summary>
        /// Example: caURLs "a;;b;" splits into "a", "", "b", "" and only "a" and "b" reach
        /// CaCertList. An empty crlURLs only logs a warning and leaves CrlCertList empty.
        /// </summary>
        public static CryptEnvironment Extract(string caURLs, string crlURLs, string acName)
        {
            CryptEnvironment cryptEnvironment = new CryptEnvironment(acName);

            if (caURLs == null)
            {
                throw new CryptographyServiceException("Неприемлемые URL's CA.", null);
            }
            if (crlURLs == null)
            {
                throw new CryptographyServiceException("Неприемлемые URL's CRL.", null);
            }
            if (caURLs.Length <= 0)
            {
                Logout.Write(logType.Warn, "CA сертификаты не заданы.");
            }
            else
            {
                string[] array = caURLs.Split(';');
                if (array.Length == 0)
                {
                    throw new CryptographyServiceException("CA string have wrong format.", null);
                }
                foreach (string singleUrlCa in array)
                {
                    cryptEnvironment.AddCaURLCertificate(singleUrlCa);
                }
            }
            if (crlURLs.Length <= 0)
            {
                Logout.Write(logType.Warn, "CRL сертификаты не заданы.");
            }
            else
            {
                string[] arrayCrl = crlURLs.Split(';');
                if (arrayCrl.Length == 0)
                {
                    throw new CryptographyServiceException("CRL string have wrong format.", null);
                }
                foreach (string singleUrlCrl in arrayCrl)
                {
                    cryptEnvironment.AddCrlURLCertificate(singleUrlCrl);
                }
            }
            return cryptEnvironment;
        }

        /// <summary>
        /// Null or empty URLs are ignored, so doubled or trailing separators add nothing. Duplicate
        /// URLs are kept.
        /// </summary>
        public void AddCaURLCertificate(string caURL)
        {
            if (!string.IsNullOrEmpty(caURL))
            {
                this.CaCertList.Add(caURL);
            }
        }
        public void AddCrlURLCertificate(string crlURL)
        {
            if (!string.IsNullOrEmpty(crlURL))
            {
                this.CrlCertList.Add(crlURL);
            }
        }
    }
}
