/*
 * Acts as a native messaging host that reads one length-prefixed JSON message from standard input,
 * either opening an http/https address in Internet Explorer or storing the api and domain values
 * it carries. The constructor runs callOcx, which reads that message and uses the USB key ActiveX
 * control to fetch a certificate name, sign text and read the certificate. It builds a JSON body
 * in usbData and POSTs it to apiAddress, calling sendHttp up to three times. The reply is written
 * back to standard output with a 4-byte length prefix, and then the process exits. The fields
 * apiAddress, domainName and usbData carry state between these steps, so the message must be read
 * before connect runs.
 */
using System;
//adding the wanted namespaces
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Process = System.Diagnostics.Process;

namespace nativehost
{
    /// <summary>
    /// COM visibility is needed because the form is assigned as the WebBrowser's
    /// ObjectForScripting.
    /// </summary>
    [ComVisibleAttribute(true)]

    //The main class
    public class Form1 : Form
    {
        /// <summary>
        /// Every request sendHttp sends uses this constant, whatever method string it is passed.
        /// </summary>
        private const string method = "POST";

        private System.Windows.Forms.WebBrowser webBrowser1;
        private AxIB_USBKEYLib.AxIB_USBKEY axIB_USBKEY1;

        /// <summary>
        /// Set from the incoming message's "api" field; it stays null if the message carried "data"
        /// instead.
        /// </summary>
        private string apiAddress = null;
        private string domainName = null;
        /// <summary>
        /// JSON request body assembled in callOcx and posted by connect.
        /// </summary>
        private string usbData = null;

        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
            String installDir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            String pagePath = Path.Combine(installDir, "HTMLPage.html");

            //ObjectForScripting here is set to this form class
            webBrowser1.ObjectForScripting = this;
            // callOcx ends with Environment.Exit, so when it completes the process terminates
            // inside the constructor.
            callOcx();
        }

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Reads the request, fills the page, runs its connect script and writes the reply
            // before the process exits.
            OpenStandardStreamIn();
            //close the program
            Environment.Exit(0);//停止整个程序包括其所有相关进程
        }

        //reading from the webpage
        private void OpenStandardStreamIn()
        {
            Stream stdin = Console.OpenStandardInput();
            //lenth the input
            int length = 0;

            byte[] bytes = new byte[4];
            //read the first 4 bytes to determine the complete message lenth
            stdin.Read(bytes, 0, 4);
            // The prefix is read in machine byte order, so on little-endian Windows the bytes 10
            // 00 00 00 give a length of 16.
            length = System.BitConverter.ToInt32(bytes, 0);
            byte[] message = new byte[length];
            //read the restof the message
            for (int i = 0; i < length; i++)
            {
                message[i] = (byte)stdin.ReadByte();
            }
            string input = Encoding.UTF8.GetString(message);
            JObject parsedJson = JObject.Parse(input);
            JToken value;

            // A "data" key takes priority, and api/domain are then not read at all.
            if (parsedJson.TryGetValue("data", out value))
            {
                OpenInBrowser(parsedJson["data"].ToString());
            }
            else
            {
                //Get url value
                this.apiAddress = parsedJson["api"].ToString();
                //Get domain value
                this.domainName = parsedJson["domain"].ToString();
                // Copies the domain and api values into page elements before the page's connect
                // function is invoked.
                webBrowser1.Document.All["domainName"].InnerHtml = domainName;
                webBrowser1.Document.All["api"].InnerHtml = apiAddress;
                webBrowser1.Document.InvokeScript("connect");

                String result = webBrowser1.Document.GetElementById("result").OuterText;

                int i = 1;
                // Runs the script at most three times in total, stopping as soon as the result
                // element holds anything other than "fail".
                while (result.Equals("fail") && i < 3)
                {
                    webBrowser1.Document.InvokeScript("connect");
                    result = webBrowser1.Document.GetElementById("result").OuterText;
                    i++;
                }
                OpenStandardStreamOut(result);
            }
        }

        //reading the request from the extension
        private void OpenStandardStreamIn2()
        {
            // Same framing and parsing as OpenStandardStreamIn, but it only stores api/domain
            // without touching the page.
            Stream stdin = Console.OpenStandardInput();
            //lenth the input
            int length = 0;

            byte[] bytes = new byte[4];
            //read the first 4 bytes to determine the complete message lenth
            stdin.Read(bytes, 0, 4);
            length = System.BitConverter.ToInt32(bytes, 0);
            byte[] message = new byte[length];
            //read the restof the message
            for (int i = 0; i < length; i++)
            {
                message[i] = (byte)stdin.ReadByte();
            }
            string input = Encoding.UTF8.GetString(message);
            JObject parsedJson = JObject.Parse(input);
            JToken value;

            if (parsedJson.TryGetValue("data", out value))
            {
                OpenInBrowser(parsedJson["data"].ToString());
            }
            else
            {
                //Get url value
                this.apiAddress = parsedJson["api"].ToString();
                //Get domain value
                this.domainName = parsedJson["domain"].ToString();

            }
        }

        //open a web address in Internet Explorer as a single argument
        private static void OpenInBrowser(string address)
        {
            Uri uri;
            // Only absolute http or https addresses are launched; any other input is ignored
            // silently.
            if (Uri.TryCreate(address, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // The URI is quoted so that it reaches IExplore.exe as a single argument.
                Process.Start("IExplore.exe", "\"" + uri.AbsoluteUri + "\"");
            }
        }
        //method for sending data to the host
        private void OpenStandardStreamOut(String stringData)
        {
            JObject data = new JObject();
            bool success = true;

            // Reply shape is {"result":…, "success":bool}. Null becomes a "parameter is null"
            // message, and "fail" becomes an empty result.
            if (stringData == null)
            {
                success = false;
                data["result"] = "parameter is null";
                data["success"] = success;
            }
            else
            {
                if (stringData.Equals("fail"))
                {
                    success = false;
                    data["result"] = "";
                    data["success"] = success;
                }
                else
                {
                    // Any other text must be a JSON object, because it is embedded as parsed JSON
                    // rather than as a string.
                    var result = JObject.Parse(stringData);
                    data["result"] = result;
                    data["success"] = success;
                }
            }

            JsonSerializerSettings setting = new JsonSerializerSettings();
            // Escaping non-ASCII keeps the output pure ASCII, so the character count below equals
            // the number of bytes written.
            setting.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
            string jsonString = JsonConvert.SerializeObject(data, setting);
            int length = jsonString.Length;
            Stream stdout = Console.OpenStandardOutput();

            // Writes the length little-endian. For example, 300 (0x012C) goes out as 2C 01 00 00.
            stdout.WriteByte((byte)(((length) >> 0) & 0xFF));
            stdout.WriteByte((byte)(((length) >> 8) & 0xFF));
            stdout.WriteByte((byte)(((length) >> 16) & 0xFF));
            stdout.WriteByte((byte)(((length) >> 24) & 0xFF));

            Console.Write(jsonString);
            stdout.Flush();
        }


        private void callOcx()
        {
            OpenStandardStreamIn2();

            // If this returns "#2", the name is fetched with Vgetname instead.
            string certCN = axIB_USBKEY1.VgetnameFirst("", "1");
            if (certCN == "#2")
            {

                certCN = axIB_USBKEY1.Vgetname("1", "", "1");
            }

            string signText = axIB_USBKEY1.concat(certCN, "", "");

            //Generate random string
            string randStr = GenerateRandomString(12);
            signText = axIB_USBKEY1.concat(randStr, signText, "");

            String signedData = axIB_USBKEY1.dataSignCertEx(signText, "1", "0");
            String cert = axIB_USBKEY1.readCert("3", "1");

            // The name is split on backslashes, and it needs at least three parts for index 2 to
            // exist.
            string[] CN_parts = certCN.Split('\\');
            String usbKeyId = CN_parts[2];
            // Backslashes and quotes in the plain text are escaped so the hand-built JSON string
            // stays valid, while cert and signedData are inserted exactly as returned.
            this.usbData = "{\"CaSite\":\"10.122.95.136\",\"Cert\":\"" + cert + "\",\"SignData\":\"" + signedData + "\",\"PlainData\":\"" + (randStr + certCN).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";

            this.connect();

            Environment.Exit(0);
        }

        private string GenerateRandomString(int length)
        {
            // 62 alphanumerics plus 32 punctuation characters make 94 choices.
            string allCharsLib = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            allCharsLib += "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";
            StringBuilder builder = new StringBuilder();
            byte[] randomBytes = new byte[Math.Max(length, 0)];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(randomBytes);
            }
            for (int i = 0; i < length; i++)
            {
                // Each random byte modulo 94 picks one character. For example, byte 200 gives 200
                // % 94 = 12, which is 'c'.
                builder.Append(allCharsLib.Substring(randomBytes[i] % allCharsLib.Length, 1));
            }

            return builder.ToString();
        }

        private string sendHttp(string method, string url, string usbData)
        {
            // method and url must be provided
            if (method == null || url == null || usbData == null)
                return null;

            // Any exception, including the error statuses that GetResponse throws on, is turned
            // into the string "fail".
            try
            {
                HttpWebRequest httpWebRequest = (WebRequest.Create(url) as HttpWebRequest);

                // Use POST method here
                httpWebRequest.Method = Form1.method;

                //json format
                httpWebRequest.ContentType = "application/json";

                // ContentLength counts UTF-8 bytes, not characters, so it matches exactly what is
                // written to the request stream.
                byte[] dataBytes = Encoding.UTF8.GetBytes(usbData);
                httpWebRequest.ContentLength = dataBytes.Length;

                // Send string data
                using (Stream stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(dataBytes, 0, dataBytes.Length);
                }

                using (HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    StreamReader streamResponse = new StreamReader(httpWebResponse.GetResponseStream());
                    return streamResponse.ReadToEnd();
                }
            }
            catch (Exception)
            {

                return "fail";

            }
        }


        private void connect()
        {
            // If apiAddress is null, sendHttp returns null, the retry loop is skipped and the
            // reply reports "parameter is null".
            String serverResult = sendHttp(method, apiAddress, this.usbData);
            int i = 1;
            // Makes at most three requests in total, retrying while the reply contains "fail"
            // anywhere.
            while (serverResult != null && serverResult.IndexOf("fail") > -1 && i < 3)
            {
                serverResult = sendHttp(method, apiAddress, this.usbData);
                i++;
            }

            OpenStandardStreamOut(serverResult);
        }


        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.axIB_USBKEY1 = new AxIB_USBKEYLib.AxIB_USBKEY();
            ((System.ComponentModel.ISupportInitialize)(this.axIB_USBKEY1)).BeginInit();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser1.Location = new System.Drawing.Point(0, 0);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(116, 138);
            this.webBrowser1.TabIndex = 0;
            // 
            // axIB_USBKEY1
            // 
            this.axIB_USBKEY1.Enabled = true;
            this.axIB_USBKEY1.Location = new System.Drawing.Point(59, 62);
            this.axIB_USBKEY1.Name = "axIB_USBKEY1";
            this.axIB_USBKEY1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axIB_USBKEY1.OcxState")));
            this.axIB_USBKEY1.Size = new System.Drawing.Size(8, 8);
            this.axIB_USBKEY1.TabIndex = 1;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(116, 138);
            this.Controls.Add(this.axIB_USBKEY1);
            this.Controls.Add(this.webBrowser1);
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.Text = "Form1";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            ((System.ComponentModel.ISupportInitialize)(this.axIB_USBKEY1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
