/*
 * Drives the built host under mono the way a browser would: Send writes one length-prefixed UTF-8
 * JSON message to its stdin and reads the length-prefixed reply from stdout. The sign-in tests
 * point the message at a port from FreePort, either left empty or served by the login stub started
 * first. ExeWithKeyHolder copies the build beside a freshly made key. The stubs folder goes first
 * on PATH, and the address test checks what the host's launches leave on stderr.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace nativehost.Tests;

public class NativeHostTests
{
    /// <summary>
    /// Four levels up from the test output folder, which the helpers treat as the folder holding
    /// src and stubs.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    // Plays the browser's part: one framed message in, the framed reply out (with what went to stderr).
    static (string Reply, string Errors) Send(string message, string? exe = null)
    {
        var start = new ProcessStartInfo("mono", exe ?? Path.Combine(Root, "src/bin/Debug/net48/nativehost.exe"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The ":" separator assumes a Unix PATH; programs the host starts by name are looked up in
        // stubs first.
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
        using var process = Process.Start(start)!;
        var body = Encoding.UTF8.GetBytes(message);
        // Prefix is the byte count, not the character count, in BitConverter's byte order; "{}"
        // goes out as a 4-byte 2 then two bytes.
        process.StandardInput.BaseStream.Write(BitConverter.GetBytes(body.Length));
        process.StandardInput.BaseStream.Write(body);
        // Closing stdin ends the input after this single message.
        process.StandardInput.Close();
        var reply = new BinaryReader(process.StandardOutput.BaseStream);
        var length = reply.ReadInt32();
        var text = Encoding.UTF8.GetString(reply.ReadBytes(length));
        // Fails the test if the host is still running after 60 seconds; stderr is read only once
        // it has exited.
        Assert.True(process.WaitForExit(60000));
        return (text, process.StandardError.ReadToEnd());
    }

    static string SignInMessage(int port) =>
        "{\"api\": \"http://127.0.0.1:" + port + "/\", \"domain\": \"example.test\"}";

    // The built program beside a USB key whose certificate is issued to the given holder.
    static string ExeWithKeyHolder(string holder)
    {
        // The same folder is reused on every call, and Copy overwrites earlier files.
        var dir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "otherkey")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "src/bin/Debug/net48")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName(holder);
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        // Exported with an empty password, the one the key control opens usbkey.pfx with.
        File.WriteAllBytes(Path.Combine(dir, "usbkey.pfx"), cert.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, ""));
        return Path.Combine(dir, "nativehost.exe");
    }

    static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        // The port is released again, so it is free unless something else takes it before use.
        listener.Stop();
        return port;
    }

    [Fact]
    public void SignInAnswersFailureWhenTheApiCannotBeReached()
    {
        var (reply, _) = Send(SignInMessage(FreePort()));

        // Nothing listens on the chosen port, so the host reports failure with an empty result.
        Assert.Equal("{\"result\":\"\",\"success\":false}", reply);
    }

    [Fact]
    public void SignInAnswersTheServersJsonWithTheKeyHolder()
    {
        var port = FreePort();
        var start = new ProcessStartInfo("mono", Path.Combine(Root, "stubs/LoginServer/bin/Debug/net48/LoginServer.exe")
            + " http://127.0.0.1:" + port + "/") { RedirectStandardOutput = true };
        using var server = Process.Start(start)!;
        try
        {
            // Waits for the "listening on" line so the listener is up before the request.
            server.StandardOutput.ReadLine();

            var (reply, _) = Send(SignInMessage(port));

            // The server's JSON object is nested under result; the holder name is the subject of
            // the usbkey.pfx beside the build.
            Assert.Equal("{\"result\":{\"holder\":\"Test Key Holder\"},\"success\":true}", reply);

            // A double quote in the signed text, from the random characters or the certificate's name, stays valid JSON.
            (reply, _) = Send(SignInMessage(port), ExeWithKeyHolder("Key \"Holder\""));

            // The quotes in the holder name come back escaped inside the nested object.
            Assert.Equal("{\"result\":{\"holder\":\"Key \\\"Holder\\\"\"},\"success\":true}", reply);
        }
        finally
        {
            // The stub loops forever, so it is killed even when an assertion fails.
            server.Kill();
        }
    }

    [Fact]
    public void OpenAddressHandsOnlyHttpAddressesToInternetExplorer()
    {
        var (reply, errors) = Send("{\"data\": \"https://example.test/page?q=1\"}");

        // Even when the address is handed on, the reply still reports failure.
        Assert.Equal("{\"result\":\"parameter is null\",\"success\":false}", reply);
        Assert.Contains("IExplore.exe: https://example.test/page?q=1", errors);

        (reply, errors) = Send("{\"data\": \"ftp://example.test/file\"}");

        Assert.Equal("{\"result\":\"parameter is null\",\"success\":false}", reply);
        // A non-http scheme never reaches IExplore.exe.
        Assert.DoesNotContain("IExplore.exe", errors);
    }
}
