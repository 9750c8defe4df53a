/*
 * Reads the device's configuration into fixed values: the ECR Manager host and port, the printer
 * port, baud rate, model, and whether to print an X report before closing a shift.
 */
using Prisanix.Devices;

namespace MercuryInecrman
{
    public class MercuryParams
    {
        private const string Com = "COM";
        private const string Usb = "USB";
        private const string Model119F = "119F";
        private const string Model185F = "185F";

        public string ServerHost { get; }

        public int ServerPort { get; }

        public string KktPortName { get; }

        public int BaudRate { get; }

        public string Model { get; }

        public bool PrintXOnClose { get; }

        public MercuryParams(DeviceConfig deviceConfig)
        {
            ServerHost = deviceConfig.GetParam<string>("ServerHost");
            ServerPort = deviceConfig.GetParam<int>("ServerPort");
            var useUsb = deviceConfig.GetParam<bool>("UseUsb");
            var port = deviceConfig.GetParam<int>("Port");
            // USB mode sends the literal "USB"; otherwise the port number is appended, so port 3
            // gives "COM3".
            KktPortName = useUsb ? Usb : Com + port;
            BaudRate = deviceConfig.GetParam<int>("BaudRate");
            var modelType = deviceConfig.GetParam<int>("Model");
            // Only a model setting of 2 selects "185F"; every other value, including 0, selects
            // "119F".
            Model = modelType == 2 ? Model185F : Model119F;
            PrintXOnClose = deviceConfig.GetParam<bool>("PrintXOnClose");
        }
    }
}
