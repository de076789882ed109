// Stand-in for the IB_USBKEY ActiveX control, a USB key device that COM can't load here.
// The key's certificate and private key are the test ones in usbkey.pfx beside the exe.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace AxIB_USBKEYLib
{
    public class AxIB_USBKEY : AxHost
    {
        private readonly X509Certificate2 certificate = new X509Certificate2(
            Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "usbkey.pfx"), "");

        public AxIB_USBKEY() : base("00000000-0000-0000-0000-000000000000")
        {
        }

        // The certificate's name: subject CN\issuer CN\serial number.
        public string VgetnameFirst(string password, string index)
        {
            return certificate.GetNameInfo(X509NameType.SimpleName, false) + "\\"
                + certificate.GetNameInfo(X509NameType.SimpleName, true) + "\\" + certificate.SerialNumber;
        }

        public string Vgetname(string index, string password, string type)
        {
            return VgetnameFirst(password, type);
        }

        public string concat(string first, string second, string third)
        {
            return first + second + third;
        }

        public string dataSignCertEx(string text, string index, string type)
        {
            return Convert.ToBase64String(certificate.GetRSAPrivateKey().SignData(
                Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        public string readCert(string type, string index)
        {
            return Convert.ToBase64String(certificate.RawData);
        }
    }
}
