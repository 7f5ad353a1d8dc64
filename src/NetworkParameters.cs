/*
 * Collects request headers keyed by the enum name of a NetworkHeaders value, with values stored
 * through ToString; UploadData reads them via GetHeaders.
 */
using System;
using System.Collections.Generic;

namespace GalviNia
{
    public class NetworkParameters
    {
        private Dictionary<String, String> paramsList = new Dictionary<String, String>();

        public NetworkParameters AddHeader(NetworkHeaders key, Object value)
        {
            // Removing first makes a repeated key keep its last value instead of throwing.
            paramsList.Remove(key.ToString());
            paramsList.Add(key.ToString(), value.ToString());
            return this;
        }
        public NetworkParameters AddHeaders(Dictionary<NetworkHeaders, Object> headers)
        {
            foreach (NetworkHeaders n in headers.Keys)
            {
                AddHeader(n, headers[n]);
            }
            return this;
        }
        /// <summary>
        /// Returns the live dictionary, so later AddHeader calls show through it.
        /// </summary>
        public Dictionary<String, String> GetHeaders()
        {
            return paramsList;
        }
    }
}
