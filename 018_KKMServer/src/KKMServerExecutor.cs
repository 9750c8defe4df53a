/*
 * Sends commands to a remote device server over HTTP and maps its JSON replies onto shapes the
 * caller supplies. The constructor reads the address, credentials, device number and INN from the
 * device config once, and every request then carries that device number and INN. Callers either
 * fill a dynamic document from CreateDocument and pass it to the object overload, or pass a
 * command name to the string overload. Both paths end in one blocking POST to the sync execute
 * endpoint.
 */
using Prisanix.Core;
using Prisanix.Devices;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace KKMServer
{
    class KKMServerExecutor
    {
        protected readonly string _address;
        protected readonly string _user;
        protected readonly string _password;
        protected readonly int _deviceNum;
        protected readonly string _innKkm;

        public int DeviceNum => _deviceNum;

        public string InnKkm => _innKkm;

        public KKMServerExecutor(DeviceConfig deviceConfig)
        {
            // Trailing slashes are trimmed so that appending "/Execute/sync" never yields a double
            // slash.
            _address = deviceConfig.GetParam<string>("Address").TrimEnd(new char[] {'/'});
            _user = deviceConfig.GetParam<string>("User");
            _password = deviceConfig.GetParam<string>("Password");
            _deviceNum = deviceConfig.GetParam<int>("DeviceNum");
            _innKkm = deviceConfig.GetParam<string>("InnKkm");
        }

        /// <summary>
        /// Создание документа
        /// </summary>
        /// <returns>Объект <see cref="System.Dynamic.ExpandoObject"/> для выполнения команды на ККТ</returns>
        public dynamic CreateDocument()
        {
            dynamic doc = new System.Dynamic.ExpandoObject();
            // Each document gets a fresh GUID, so every command has its own id.
            doc.IdCommand = Guid.NewGuid().ToString();
            doc.NumDevice = _deviceNum;
            doc.InnKkm = _innKkm;
            doc.Timeout = 30;
            return doc;
        }

        /// <summary>
        /// Wraps the command name with the device number, INN and a new id, then delegates to the
        /// object overload.
        /// </summary>
        public T ExecuteCommand<T>(string command, T result)
        {
            return ExecuteCommand(new
            {
                Command = command,
                NumDevice = _deviceNum,
                InnKkm = _innKkm,
                IdCommand = Guid.NewGuid().ToString()
            },
            result
            );
        }

        public T ExecuteCommand<T>(object command, T result)
        {
            // A new client is created per call with a one-minute timeout, and the calling thread
            // blocks until the reply arrives.
            using (HttpClient client = new HttpClient() { Timeout = new TimeSpan(0, 1, 0) })
            {
                // Basic authentication uses "user:password" encoded as UTF-8, then Base64.
                var byteArray = new UTF8Encoding().GetBytes(_user + ":" + _password);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
                string query = JsonConvert.SerializeObject(command);
                var res = client.PostAsync(_address + "/Execute/sync", new StringContent(query)).GetAwaiter().GetResult();
                if (res?.IsSuccessStatusCode ?? false)
                {
                    var response = res.Content.ReadAsStringAsync().Result;
                    try
                    {
                        var serializerSettings = new JsonSerializerSettings()
                        {
                            MissingMemberHandling = MissingMemberHandling.Ignore 
                        };

                        // The result instance serves only as a type template; JSON members it
                        // lacks are ignored, and its properties absent from the reply stay
                        // default.
                        return JsonConvert.DeserializeAnonymousType(response, result, serializerSettings);
                    }
                    catch
                    {
                        throw;
                    }
                }
                else
                {
                    // Any non-success status becomes a PrisanixException carrying the code; the
                    // response body is not read in this case.
                    throw new PrisanixException("Ошибочный код статуса: " + res.StatusCode.ToString());
                }
            }
        }
    }
}
