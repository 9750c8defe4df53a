/*
 * Stores and fetches ExchangeData as JSON text blobs in an S3 bucket through FluentStorage, keyed
 * by the data's Id. Each call reads the connection constants from the repository and fails fast
 * when the URL, access key, secret key or bucket name is empty. It then opens a fresh storage
 * client, blocks on its async call and disposes the client. SendData writes the blob named
 * data.Id.ToString(), and GetData reads back the blob whose name is the id given.
 */
using FluentStorage;
using FluentStorage.Blobs;
using Prisanix.Objects;
using Prisanix.Services;
using Newtonsoft.Json;
using System;
using System.Text;

namespace Prisanix.Server.Services
{

    [ServiceAttribute]
    public class ExchangeService : BaseService, IExchangeService
    {
        [ServiceMethodAttribute]
        public ExchangeData GetData(string id)
        {
            ConstantsObject constants = AppContext.Repository.GetConstants();
            // All four of these values must be non-empty before a client is built; the token and
            // region are not checked here.
            if (string.IsNullOrEmpty(constants.S3Url) || string.IsNullOrEmpty(constants.S3AccessKey) || string.IsNullOrEmpty(constants.S3SecretKey) || string.IsNullOrEmpty(constants.S3BacketName))
            {
                throw new ApplicationException("Не установлены константы для подключения к S3 хранилищу");
            }
            using (IBlobStorage blobStorage = StorageFactory.Blobs.AwsS3(constants.S3AccessKey, constants.S3SecretKey, constants.S3Token == string.Empty ? null : constants.S3Token, constants.S3BacketName, constants.S3Region, constants.S3Url == string.Empty ? null : constants.S3Url))
            {
                // Blocking on the async read keeps the service method synchronous; a null text
                // becomes an ApplicationException instead of being deserialized.
                string s = blobStorage.ReadTextAsync(id, Encoding.UTF8).GetAwaiter().GetResult();
                if (s == null)
                {
                    throw new ApplicationException("Данные не найдены");
                }
                return JsonConvert.DeserializeObject<ExchangeData>(s);
            }
        }

        [ServiceMethodAttribute]
        public void SendData(ExchangeData data)
        {
            ConstantsObject constants = AppContext.Repository.GetConstants();
            if (string.IsNullOrEmpty(constants.S3Url) || string.IsNullOrEmpty(constants.S3AccessKey) || string.IsNullOrEmpty(constants.S3SecretKey) || string.IsNullOrEmpty(constants.S3BacketName))
            {
                throw new ApplicationException("Не установлены константы для подключения к S3 хранилищу");
            }
            using (IBlobStorage blobStorage = StorageFactory.Blobs.AwsS3(constants.S3AccessKey, constants.S3SecretKey, constants.S3Token == string.Empty ? null : constants.S3Token, constants.S3BacketName, constants.S3Region, constants.S3Url == string.Empty ? null : constants.S3Url))
            {
                string s = JsonConvert.SerializeObject(data);
                // The blob name comes from data.Id, so GetData(id) with that same Id reads this
                // blob.
                blobStorage.WriteTextAsync(data.Id.ToString(), s, Encoding.UTF8).GetAwaiter().GetResult();
            }
        }
    }
}
