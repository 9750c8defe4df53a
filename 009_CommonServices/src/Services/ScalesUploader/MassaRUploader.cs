/*
 * Uploads a product list to a networked scale over TCP port 5001 in binary frames made of header
 * bytes, a 16-bit length, a command byte, a payload and a CRC16 from MassaVPMUploader.
 * UploadProducts retries the whole upload after timeouts. Each attempt wakes the scales, opens one
 * connection, sets the work mode and sends a products file, then a PLU barcode file. A last mode
 * change is requested whose errors are ignored. Files go out in 1024-byte parts, each
 * acknowledged; UploadRequest resends a frame that gets a NACK. BarcodePrefix is set per call and
 * read while the product records are built.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System;
using System.Linq;

namespace CommonServices.Services.ScalesUploader
{
    sealed class MassaRUploader : IScalesUploader
    {
        private const byte CMD_TCP_DFILE = 0x82;
        private const byte CMD_TCP_NACK = 0xF0;
        private const byte CMD_TCP_ACK_DFILE = 0x42;
        private const byte CMD_TCP_BAD_DFILE = 0x43;

        private const byte CMD_TCP_SET_WORK_MODE = 0x91;
        private const byte CMD_TCP_ACK_WORK_MODE = 0x51;
        
        private static readonly byte[] Header = { 0xF8, 0x55, 0xCE };

        private const byte ProductsFileType = 0x01;
        private const byte PluBarcodesFileType = 0x05;
        private const byte PrintTemplateFileType = 0x06;
        
        private const int DefaultTimeout = 10000;

        private const string ResponseHeaderReadTimeout = "Таймаут ожидания заголовка ответа.";
        private const string ResponseBodyReadTimeout = "Таймаут ожидания тела ответа.";
        private const string BadFile = "Запись с неожидаемым номером или типом файла.";
        private const string ChecksumError = "Ошибка контрольной суммы.";

        private const int Port = 5001;

        /// <summary>
        /// Set by UploadProducts before each upload and written into every product record.
        /// </summary>
        private byte BarcodePrefix
        {
            get;
            set;
        }

        /// <summary>
        /// Writes a 16-bit length followed by the characters; the length counts characters, while
        /// the bytes written for them depend on the writer's encoding. A 300-char value with
        /// maxLength 250 is cut to 248 chars.
        /// </summary>
        private void WriteString(BinaryWriter writer, int maxLength, string value)
        {
            if (value.Length > maxLength)
                value = value.Substring(0, maxLength - 2);

            writer.Write((short)value.Length);
            writer.Write(value.ToCharArray());
        }

        /// <summary>
        /// The lines are joined with '|' and written as one length-prefixed string.
        /// </summary>
        private void WriteStrings(BinaryWriter writer, int maxLength, IList<string> strings)
        {
            WriteString(writer, maxLength, String.Join("|", strings));
        }

        /// <summary>
        /// Null or empty text gives one empty line so the field is still written; the split drops
        /// empty lines.
        /// </summary>
        private string[] GetLines(string text)
        {
            if (!String.IsNullOrEmpty(text))
                return text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            else
                return new[] { String.Empty };
        }

        /// <summary>
        /// Record body: a one-byte length and the layer-2 block, then the name (up to 250) and the
        /// ingredient lines (up to 1000).
        /// </summary>
        private byte[] GetBaseProductData(Product item)
        {
            var data = GetBaseProductDataLayer2(item);

            return Utils.GetBufferedData(writer =>
            {
                writer.Write((byte)data.Length);
                writer.Write(data);

                WriteString(writer, 250, item.Name);
                WriteStrings(writer, 1000, GetLines(item.Ingredients));
            });
        }

        /// <summary>
        /// Fixed layout: the good code as text, a unit of "шт" for piece goods or "кг" otherwise
        /// padded to five chars, and the price in hundredths as Int32, truncated so 12.345 becomes
        /// 1234. A piece flag, six skipped bytes, four spaces and the barcode prefix follow. The
        /// first byte grows with the code's digit count; code 123 gives 51.
        /// </summary>
        private byte[] GetBaseProductDataLayer2(Product item)
        {
            return Utils.GetBufferedData(writer =>
            {
                writer.Write((byte)(48 + item.GoodCode.ToString().Length));
                writer.Write((byte)0xD9);
                writer.Write((byte)0);
                writer.Write((byte)0);

                writer.Write(item.GoodCode.ToString().ToCharArray());
                writer.Write((item.Shtuchny ? "шт   " : "кг   ").ToCharArray());

                writer.Write((Int32)(item.Price * 100));

                writer.Write((byte)(item.Shtuchny ? 1 : 0));
                writer.Write((byte)(1));

                Utils.Skip(writer, 6);

                writer.Write("    ".ToCharArray());

                writer.Write(BarcodePrefix);
            });
        }

        /// <summary>
        /// The length after the good code counts the base data plus the one byte skipped after it.
        /// </summary>
        private byte[] GetProductData(Product item)
        {
            var baseData = GetBaseProductData(item);

            return Utils.GetBufferedData(writer =>
            {
                writer.Write(item.GoodCode);
                writer.Write((short)(baseData.Length + 1));
                writer.Write(baseData);

                Utils.Skip(writer, 1);
            });
        }

        /// <summary>
        /// PLU record: good code, a declared length of 19, the PLU number, zero, the good code
        /// again, the unit string and the constant 1000.
        /// </summary>
        private byte[] GetPluData(Product item)
        {
            return Utils.GetBufferedData(writer =>
            {
                writer.Write(item.GoodCode);
                writer.Write((short)19);
                writer.Write(item.PluNumber);
                writer.Write((short)0);
                writer.Write(item.GoodCode);
                writer.Write((item.Shtuchny ? "шт   " : "кг   ").ToCharArray());
                writer.Write((Int32)(1000));
            });
        }

        /// <summary>
        /// The length field is the item data plus 8, which covers command (1), file type (1), part
        /// count (2), part number (2) and data length (2). The CRC16 is computed over every byte
        /// before it and appended.
        /// </summary>
        private byte[] WrapItemDataIntoRequest(byte fileType, byte[] itemData, Int32 count, Int32 current)
        {
            byte[] rawData = Utils.GetBufferedData(writer =>
            {
                writer.Write(Header[0]);
                writer.Write(Header[1]);
                writer.Write(Header[2]);

                writer.Write((short)(itemData.Length + 8));
                writer.Write(CMD_TCP_DFILE);

                writer.Write(fileType);

                writer.Write((short)count);
                writer.Write((short)current);

                writer.Write((short)itemData.Length);
                writer.Write(itemData);
            });
            return Utils.GetBufferedData(writer =>
            {
                writer.Write(rawData);
                writer.Write(MassaVPMUploader.CalculateCRC16(rawData));
            });
        }

        /// <summary>
        /// Writes the frame, reads a 5-byte header, then a body whose size comes from that header.
        /// A body starting with CMD_TCP_NACK makes it resend the same frame, five sends at most.
        /// Short reads throw TimeoutException, which UploadProducts answers by retrying the whole
        /// upload.
        /// </summary>
        private List<byte> UploadRequest(Stream stream, byte[] request)
        {
            List<byte> responseData;
            int tries = 5;
            int responseCode;
            do
            {
                stream.Write(request, 0, request.Length);

                var responseHeader = new byte[5];
                var read = stream.Read(responseHeader, 0, responseHeader.Length);
                if (read < responseHeader.Length)
                {
                    SaveDbgInfo("responseHeader: " + BitConverter.ToString(responseHeader));

                    throw new TimeoutException(ResponseHeaderReadTimeout);
                }

                int bodySize = GetResponseBodySize(responseHeader);
                var responseBody = new byte[bodySize];

                read = stream.Read(responseBody, 0, bodySize);
                if (read < responseBody.Length)
                {
                    SaveDbgInfo("responseBody: " + BitConverter.ToString(responseBody));

                    throw new TimeoutException(ResponseBodyReadTimeout);
                }

                // tries counts completed exchanges, so after a fifth NACK the loop ends and
                // ProcessResponseCode throws.
                tries--;
                responseCode = responseBody[0];
                responseData = new List<byte>(responseBody);
            } while (responseCode == CMD_TCP_NACK && tries > 0);

            // Неожидаемая ошибка - выбрасываем исключение
            ProcessResponseCode(responseCode);

            return responseData;
        }

        /// <summary>
        /// Only CMD_TCP_BAD_DFILE and CMD_TCP_NACK throw; other codes return normally and callers
        /// check for the acknowledgement they expect.
        /// </summary>
        private void ProcessResponseCode(Int32 responseCode)
        {
            switch (responseCode)
            {
                // Неожидаемые ошибки - выбрасываем исключения
                case CMD_TCP_BAD_DFILE:
                    throw new InvalidOperationException(BadFile);
                case CMD_TCP_NACK:
                    throw new InvalidOperationException(ChecksumError);

                // ACK_DFILE - OK

                // Неожидаемые команды - пропускаем
            }
        }

        /// <summary>
        /// Reads the 16-bit value at offset 3 of the header and adds 2; a value of 3 gives a 5-byte
        /// body read.
        /// </summary>
        private Int32 GetResponseBodySize(byte[] responseHeader)
        {
            using (var ms = new MemoryStream(responseHeader))
            {
                ms.Seek(3, SeekOrigin.Begin);
                using (var reader = Utils.CreateReader(ms))
                    return reader.ReadInt16() + 2;
            }
        }

        /// <summary>
        /// items is enumerated twice, once per file, so it has to yield the same products both
        /// times for the PLU file to match the products file. Each file begins with a fixed 14-char
        /// text prefix followed by the records.
        /// </summary>
        private void UploadProduct(string ipAddress, IEnumerable<Product> items)
        {
            MassaVPMUploader.AwakeScales();
            using (var client = CreateTcpClient(ipAddress))
            using (var stream = client.GetStream())
            {
                byte[] rawData = Utils.GetBufferedData(writer => writer.Write("01PC0000000000".ToCharArray()));
                List<byte> fileData = new List<byte>(rawData);

                foreach (var item in items)
                {
                    var itemData = GetProductData(item);
                    fileData.AddRange(itemData);
                }

                var response = UploadRequest(stream, SetWorkMode()).ToArray();
                // Only a body longer than one byte with a different first byte is rejected, so a
                // one-byte reply passes.
                if (response.Length > 1 && response[0] != CMD_TCP_ACK_WORK_MODE)
                {
                    var info = "CMD_TCP_SET_WORK_MODE: " + BitConverter.ToString(response);
                    SaveDbgInfo(info);
                    throw new ApplicationException(info);
                }
                UploadFile(stream, ProductsFileType, fileData.ToArray());

                rawData = Utils.GetBufferedData(writer => writer.Write("05PC0000000000".ToCharArray()));
                fileData = new List<byte>(rawData);

                foreach (var item in items)
                {
                    var itemData = GetPluData(item);
                    fileData.AddRange(itemData);
                }

                UploadFile(stream, PluBarcodesFileType, fileData.ToArray());
                
                // После загрузки переводим весы в режим штрихода
                try
                {
                    // Errors here are swallowed, so once both files are acknowledged the upload
                    // counts as done.
                    UploadRequest(stream, SetMode(0x0B));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds the work-mode frame sent before the files, with a CRC16 over header and body
        /// appended.
        /// </summary>
        private byte[] SetWorkMode()
        {
            byte[] rawData = Utils.GetBufferedData(writer =>
            {
                writer.Write(Header[0]);
                writer.Write(Header[1]);
                writer.Write(Header[2]);

                writer.Write((short)(0x02));   // Длина запроса без заголовка и контрольной суммы
                writer.Write(CMD_TCP_SET_WORK_MODE);
                // 0x04 is written as a single byte; the length counts it and the command.
                writer.Write((byte)0x04);
            });
            return Utils.GetBufferedData(writer =>
            {
                writer.Write(rawData);
                writer.Write(MassaVPMUploader.CalculateCRC16(rawData));
            });
        }

        // Установка режима работы весов 03 - Отложенная печать, 0B — Режим штрихода
        private byte[] SetMode(byte mode)
        {
            // The payload is command 0xA8, the mode byte and two runs of nine spaces; the declared
            // length is 1+1+9+9=20 when each space is written as one byte.
            byte[] rawData = Utils.GetBufferedData(writer =>
            {
                writer.Write(Header[0]);
                writer.Write(Header[1]);
                writer.Write(Header[2]);

                writer.Write((short)20);   // Длина запроса без заголовка и контрольной суммы
                writer.Write((byte)0xA8);   // Номер команды
                writer.Write((byte)mode);
                writer.Write("         ".ToCharArray());
                writer.Write("         ".ToCharArray());
            });

            return Utils.GetBufferedData(writer =>
            {
                writer.Write(rawData);
                writer.Write(MassaVPMUploader.CalculateCRC16(rawData));
            });
        }

        #region IScalesUploader Members

        /// <summary>
        /// Up to three attempts, each followed by a 5 s wait when it times out; any other exception
        /// ends the loop at once. Every failure goes to SaveDbgInfo and is rethrown.
        /// </summary>
        public void UploadProducts(string ipAddress, IEnumerable<Product> products, byte barcodePrefix)
        {
            BarcodePrefix = barcodePrefix;

            try
            {
                bool uploaded = false;
                int tries = 3;

                while (!uploaded)
                {
                    try
                    {
                        UploadProduct(ipAddress, products);
                        uploaded = true;
                    }
                    catch (TimeoutException ex)
                    {
                        Thread.Sleep(5000);
                        // The third timeout brings tries to 0 and rethrows.
                        if ((tries -= 1) < 1) throw ex;
                    }
                }
            }
            catch (Exception ex)
            {
                SaveDbgInfo(ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Connects in the constructor; the client's send and receive timeouts are 10 s each.
        /// </summary>
        private static TcpClient CreateTcpClient(string ipAddress)
        {
            return new TcpClient(ipAddress, Port)
            {
                ReceiveTimeout = DefaultTimeout,
                SendTimeout = DefaultTimeout
            };
        }

        public void UploadShopName(string ipAddress, string shopName)
        {
        }

        private void SaveDbgInfo(string info)
        {
        }

        /// <summary>
        /// Requests a file part by part. parts starts at 1 and is replaced by the total from each
        /// response, so the loop runs until every reported part is read. A response must start with
        /// 0x45 and have at least 8 bytes. Its data starts at offset 8, with the length in bytes 6
        /// and 7, low byte first; 0x10, 0x02 give 528 bytes.
        /// </summary>
        private byte[] DownloadFile(Stream stream, int fileType)
        {
            var fileData = new byte[0];
            int parts = 1;

            for (int part = 0; part < parts; part+=1)
            {
                var rawData = Utils.GetBufferedData(writer =>
                {
                    // Заголовок
                    writer.Write(Header[0]);
                    writer.Write(Header[1]);
                    writer.Write(Header[2]);

                    writer.Write((short)(0x06));   // Длина запроса без заголовка и контрольной суммы
                    writer.Write((byte)0x85);   // CMD_TCP_REQ_UFILES
                    writer.Write((byte)fileType); // Номер файла, 0-Файл скриптов, 1-Файл товаров, 2-Файл штрихкодов, 3-Файл сообщений, 4-Файл календаря
                    writer.Write((UInt16)0);    // Количество файлов, 0 - только один файл
                    writer.Write((UInt16)(part+1));   // Номер части файла
                });
                var rawDataChecksum = Utils.GetBufferedData(writer =>
                {
                    writer.Write(rawData);
                    writer.Write(MassaVPMUploader.CalculateCRC16(rawData));
                });
                var response = UploadRequest(stream, rawDataChecksum).ToArray();
                if (response.Length > 1 && response[0] != 0x45)
                {
                    var info = "CMD_TCP_REQ_UFILES : " + BitConverter.ToString(response);
                    SaveDbgInfo(info);
                    throw new ApplicationException(info);
                }
                if (response.Length < 8)
                    throw new ApplicationException("Ошибка запроса файла из весов");

                fileData = Utils.GetBufferedData(writer =>
                {
                    writer.Write(fileData);
                    writer.Write(response, 8, response[7] * 256 + response[6]);
                });
                // Bytes 2 and 3 of 0x03, 0x00 give three parts.
                parts = response[3] * 256 + response[2]; // Общее количество файлов
            }
            return fileData;
        }

        private void UploadFile(Stream stream, byte fileType, byte[] data)
        {
            // Parts are rounded up: 2500 bytes give 2+1=3, 2048 bytes give 2.
            int fileParts = data.Length / 1024 + (data.Length % 1024 > 0 ? 1 : 0);

            int current = 0;
            // Each 1024-byte part except the last is sent here with numbers 1, 2, and so on. The
            // rest, up to 1024 bytes, goes after the loop as part fileParts. Empty data sends a
            // single empty frame numbered 0 of 0.
            while (data.Length > 1024)
            {
                current++;
                byte[] buffer = new byte[1024];

                Array.Copy(data, buffer, 1024);

                // The remainder is copied into a new array for each part sent.
                byte[] newBuffer = new byte[data.Length - 1024];

                Array.Copy(data, 1024, newBuffer, 0, newBuffer.Length);

                data = newBuffer;

                Thread.Sleep(10);
                byte[] frame = WrapItemDataIntoRequest(fileType, buffer, fileParts, current);

                var response = UploadRequest(stream, frame).ToArray();
                if (response.Length > 1 && response[0] != CMD_TCP_ACK_DFILE)
                {
                    SaveDbgInfo($"Send {current}/{fileParts}: " + BitConverter.ToString(response));
                    throw new Exception("Ошибка передачи данных");
                }
            }

            Thread.Sleep(10);
            // The last frame carries the remainder and is numbered with the part count, so 1024
            // bytes of data go as part 1 of 1.
            byte[] lastFrame = WrapItemDataIntoRequest(fileType, data, fileParts, fileParts);

            var lastResponse = UploadRequest(stream, lastFrame).ToArray();
            if (lastResponse.Length > 1 && lastResponse[0] != CMD_TCP_ACK_DFILE)
            {
                SaveDbgInfo($"Send {fileParts}/{fileParts}: " + BitConverter.ToString(lastResponse));
                throw new Exception("Ошибка передачи данных");
            }
        }

        #endregion
    }
}
