/*
 * Loads the module's assembly from the work folder and drives its scales uploader by reflection
 * against a loopback TCP peer. The test builds one Product and starts ServeOneConnection on a
 * background task before calling UploadProducts. It then waits for the files the peer collected
 * and checks them. The peer reads each request until the line is quiet, checks the trailing CRC
 * with Crc16, answers with a short frame carrying its own CRC, and appends file payloads by file
 * type.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

namespace CommonServices.Tests;

/// <summary>
/// The scales uploader of the module (MassaRUploader, through its interface IScalesUploader) sends
/// the goods to a scale: here a local TCP peer on the uploader's port that checks each frame's
/// CRC and acknowledges it as the scale does, keeping the files it receives.
/// </summary>
public class ScalesUploaderTests
{
    const int ScalePort = 5001;

    static Assembly Module => Assembly.LoadFrom(Path.Combine(ServerFixture.WorkFolder, "CommonServices", "CommonServices.dll"));

    /// <summary>
    /// CRC-16 with polynomial 0x1021, starting from zero, processing each of the first count bytes
    /// most significant bit first.
    /// </summary>
    static ushort Crc16(byte[] data, int count)
    {
        ushort crc = 0;
        for (int n = 0; n < count; n++)
        {
            crc ^= (ushort)(data[n] << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    /// <summary>
    /// Answers every request (the bytes that arrive until the line is quiet) with ACK of its
    /// command, or NACK when the CRC in its last two bytes is wrong. File frames (0x82) are kept
    /// by file type.
    /// </summary>
    static Dictionary<byte, List<byte>> ServeOneConnection(TcpListener listener)
    {
        var files = new Dictionary<byte, List<byte>>();
        using var client = listener.AcceptTcpClient();
        using var stream = client.GetStream();
        // The first read waits up to 500 ms for a request, and later waits are 200 ms. A read
        // timeout surfaces as an IOException, which ends the session.
        client.ReceiveTimeout = 500;
        var buffer = new byte[8192];
        while (true)
        {
            int count;
            try
            {
                count = stream.Read(buffer, 0, buffer.Length);
                client.ReceiveTimeout = 200;
                // Keeps reading while bytes are waiting or more arrive within a 50 ms pause, so a
                // request split across several TCP segments is gathered whole.
                while (count < buffer.Length && client.Available > 0 || WaitMore(client))
                    count += stream.Read(buffer, count, buffer.Length - count);
            }
            catch (IOException) { break; }
            // Zero bytes means the uploader closed the connection.
            if (count == 0) break;

            // The CRC is the last two bytes, little-endian, taken over everything before them;
            // byte 5 holds the command.
            bool crcOk = BitConverter.ToUInt16(buffer, count - 2) == Crc16(buffer, count - 2);
            byte command = buffer[5];
            // A bad CRC always gets 0xF0; otherwise command 0x82 gets 0x42, and any other command
            // gets 0x51.
            byte reply = !crcOk ? (byte)0xF0 : command switch { 0x91 => (byte)0x51, 0x82 => (byte)0x42, _ => (byte)0x51 };
            if (crcOk && command == 0x82)
            {
                byte fileType = buffer[6];
                // A file frame has its type at byte 6 and its part length as a 16-bit value at
                // bytes 11–12. The part starts at byte 13 and is appended to earlier parts of the
                // same type.
                int partLength = BitConverter.ToInt16(buffer, 11);
                if (!files.TryGetValue(fileType, out var file)) files[fileType] = file = new List<byte>();
                file.AddRange(buffer.Skip(13).Take(partLength));
            }
            var answer = new List<byte> { 0xF8, 0x55, 0xCE, 1, 0, reply };
            // The answer's CRC is computed over its six header bytes.
            answer.AddRange(BitConverter.GetBytes(Crc16(answer.ToArray(), answer.Count)));
            stream.Write(answer.ToArray(), 0, answer.Count);
        }
        return files;
    }

    static bool WaitMore(TcpClient client)
    {
        Thread.Sleep(50);
        return client.Available > 0;
    }

    [Fact]
    public void UploadsTheGoodsAndTheirPluNumbersToTheScale()
    {
        var module = Module;
        var uploaderType = module.GetType("CommonServices.Services.ScalesUploader.MassaRUploader");
        var productType = module.GetType("CommonServices.Services.ScalesUploader.Product");
        // The uploader's constructor is not public, hence nonPublic.
        var uploader = Activator.CreateInstance(uploaderType, nonPublic: true);
        var product = Activator.CreateInstance(productType);
        productType.GetProperty("Name").SetValue(product, "Сыр");
        productType.GetProperty("GoodCode").SetValue(product, 123);
        productType.GetProperty("PluNumber").SetValue(product, 7);
        productType.GetProperty("Price").SetValue(product, 450.50m);
        var products = Array.CreateInstance(productType, 1);
        products.SetValue(product, 0);

        var listener = new TcpListener(IPAddress.Loopback, ScalePort);
        listener.Start();
        try
        {
            var peer = Task.Run(() => ServeOneConnection(listener));
            // The last argument is boxed as a byte because reflection needs the parameter's exact
            // type.
            uploaderType.GetInterface("IScalesUploader").GetMethod("UploadProducts")
                .Invoke(uploader, new object[] { "127.0.0.1", products, (byte)22 });
            // Result blocks until the peer's session ends, that is, until the uploader stops
            // sending or disconnects.
            var files = peer.Result;

            // Code page 1251 needs the code-pages provider on .NET; the goods file is decoded with
            // it so the name and code can be found.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var goods = Encoding.GetEncoding(1251).GetString(files[0x01].ToArray());
            Assert.StartsWith("01PC", goods);
            Assert.Contains("123", goods);
            Assert.Contains("Сыр", goods);
            // The price of 450.50 is sent as 45050 hundredths, which is looked for as the bytes of
            // that int in the raw file.
            Assert.Contains(BitConverter.ToString(BitConverter.GetBytes(45050)), BitConverter.ToString(files[0x01].ToArray()));
            var plu = files[0x05].ToArray();
            // PLU number 7 is read as a 32-bit value at offset 14 + 6 = 20 of file type 0x05.
            Assert.Equal(7, BitConverter.ToInt32(plu, 14 + 6));
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails.
            listener.Stop();
        }
    }
}
