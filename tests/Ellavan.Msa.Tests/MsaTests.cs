/*
 * Exercises the agent's configuration manager, controller client, JSON request dispatcher and
 * RabbitMQ bus with xUnit. MsaFixture is shared by all three test classes through the "MSA"
 * collection. Before any test runs, it points both configuration roots at fresh temporary folders,
 * installs the certificate and its private key with certmgr, and sets a default acronym. The
 * configuration is static, shared state, so tests that change the acronym put the default back.
 * RequestTests pass serialized requests straight to ListenerHandler.Execute. BusTests send the
 * same kinds of requests encrypted over a local RabbitMQ queue and decrypt the replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Ellavan.Core.ApiV1;
using Ellavan.Core.ApiV1.MSA;
using Ellavan.Core.ApiV1.MSA.Entities.Exceptions;
using Ellavan.Core.ApiV1.MSA.Listeners;
using Ellavan.Core.ApiV1.Serialization;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;
using ApiV1 = Ellavan.Core.ApiV1;

/// <summary>
///     The agent's configuration root is a temporary folder; the test certificate and its key are in the
///     user's certificate store (Mono: certmgr), standing in for the smart card.
/// </summary>
public sealed class MsaFixture
{
    /// <summary>
    /// xUnit builds one collection fixture per collection, so this runs once for every test class
    /// in "MSA". The static root paths are set first so that any configuration file created later
    /// lands in the temporary folders and not in a real profile.
    /// </summary>
    public MsaFixture()
    {
        MsaConfigManager.cDriveBranetroRootPath = NewFolder();
        MsaConfigManager.userAppDataConfigPath = NewFolder();
        Certificate = new X509Certificate2(Path.Combine(AppContext.BaseDirectory, "test.cer"));
        // certmgr adds the public certificate to the user's My store, and the next call imports
        // the private key from the pfx with the password given after -p.
        Run("certmgr", "-add -c My " + Path.Combine(AppContext.BaseDirectory, "test.cer"));
        Run("certmgr", "-importKey -c -p test My " + Path.Combine(AppContext.BaseDirectory, "test.pfx"));
        MsaConfigManager.setAcronymPersistance("clinique.clinicportal.example");
    }

    public X509Certificate2 Certificate { get; }

    /// <summary>
    /// A GUID name gives each run an empty folder that no earlier run has touched; the folder is
    /// not deleted afterwards.
    /// </summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static void Run(string file, string arguments)
    {
        // Standard output is redirected and read to its end before WaitForExit, so the child
        // cannot stall on a full pipe. The exit code is not checked, so a failed import shows up
        // only when a later test cannot find the key.
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }
    }
}

[CollectionDefinition("MSA")]
public sealed class MsaCollection : ICollectionFixture<MsaFixture>
{
}

[Collection("MSA")]
public sealed class ConfigurationTests
{
    /// <summary>
    /// Reads the compiled WPF resources embedded in the controller's assembly instead of loading
    /// the window.
    /// </summary>
    [Fact]
    public void TrayIconResource_IsOfTheTypeMsaClientCastsTo()
    {
        // WPF cannot run here: the compiled XAML (BAML) names the type created for the resource "NotifyIcon",
        // which MsaClient.TaskbarIcon casts to Hardcodet.Wpf.TaskbarNotification.TaskbarIcon.
        using (var resources = new System.Resources.ResourceReader(typeof(MsaController).Assembly.GetManifestResourceStream("Ellavan.Msa.g.resources")))
        {
            // Resource keys in the .g.resources stream are lower-case paths; the discarded out
            // value is the resource type name, and the second one is the raw BAML bytes.
            resources.GetResourceData("core/apiv1/msa/msaclient.baml", out _, out var baml);
            // BAML is binary but holds type names as text, so a UTF-8 view of it contains the full
            // type name when the resource has that type.
            Assert.Contains("Hardcodet.Wpf.TaskbarNotification.TaskbarIcon", Encoding.UTF8.GetString(baml));
        }
    }

    /// <summary>
    /// Each row gives the input text, the expected acronym and the expected domain. The text splits
    /// at its first dot, a trailing dot or no dot gives an empty domain, and a leading dot keeps
    /// the whole text as the acronym with the part after it as the domain.
    /// </summary>
    [Theory]
    [InlineData("clinique.clinicportal.example", "clinique", "clinicportal.example")]
    [InlineData(".example", ".example", "example")]
    [InlineData("abc.", "abc", "")]
    [InlineData("abc", "abc", "")]
    public void Acronym_IsSplitIntoAcronymAndDomain(string text, string acronym, string domain)
    {
        MsaConfigManager.setAcronymPersistance(text);
        var user = MsaConfigManager.GetMsaConfig().msaUserConfig;
        // The default is restored before the assertion, so a failing row does not leave a
        // different acronym behind for the tests that follow.
        MsaConfigManager.setAcronymPersistance("clinique.clinicportal.example");
        Assert.Equal((acronym, domain), (user.Acronym, user.Domain));
    }

    [Fact]
    public void ConfigFiles_AreCreatedOnceAndFollowTheSessionFlag()
    {
        // The first call creates and persists the id. The second call returns the same id, which
        // shows the file is read back rather than regenerated.
        var first = MsaConfigManager.GetMsaConfig();
        Assert.NotNull(first.GetMSAId());
        Assert.Equal(first.GetMSAId(), MsaConfigManager.GetMsaConfig().GetMSAId());
        Assert.True(File.Exists(Path.Combine(MsaConfigManager.cDriveBranetroRootPath, "MSA_Config.txt")));

        var computer = first.msaComputerConfig;
        // With the session flag set to true, the per-user folder is chosen; with the flag null,
        // the computer-wide root is used.
        computer.IsClinicAcronymSessionSpecific = true;
        Assert.Equal(MsaConfigManager.userAppDataConfigPath, MsaConfigManager.GetSessionDependantConfigRootPath(computer));
        computer.IsClinicAcronymSessionSpecific = null;
        Assert.Equal(MsaConfigManager.cDriveBranetroRootPath, MsaConfigManager.GetSessionDependantConfigRootPath(computer));

        // The port is written and then read back through a fresh GetMsaConfig call, so it has to
        // survive the round trip through the file.
        MsaConfigManager.setDynamicPortPersistance(5123);
        Assert.Equal(5123, MsaConfigManager.GetMsaConfig().DynamicPortConfig.Port);
    }

    [Fact]
    public void Controller_GivesTheEndpointsAndIsToldOfTheConnection()
    {
        // Port 0 makes the OS pick a free port, which is read back and released before the
        // controller binds it.
        var port = FreePort();
        // The controller executable runs under mono with the port and two endpoint names as
        // arguments. It prints one line once it is listening, then one line for each request it
        // receives.
        var start = new ProcessStartInfo("mono", $"{Path.Combine(AppContext.BaseDirectory, "MsaController.exe")} {port} rabbit-a rabbit-b")
        {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        using (var controller = Process.Start(start))
        {
            try
            {
                // This blocking read waits for the startup line, so no request is sent before the
                // controller is listening.
                controller.StandardOutput.ReadLine(); // listening
                var msa = new MsaController { msaControllerUrl = $"http://127.0.0.1:{port}" };
                // The endpoints come back in the order they were given on the command line.
                Assert.Equal(new[] { "rabbit-a", "rabbit-b" }, msa.GetRabbitEndPoints());
                // The controller logged an MSAinit request, so fetching the endpoints goes through
                // that path.
                Assert.StartsWith("/api/MSAinit ", controller.StandardOutput.ReadLine());

                // The logged query of the success notification carries both the chosen server name
                // and the agent's id.
                msa.NotifyBranetroOfSuccessfulConnection("rabbit-b");
                var line = controller.StandardOutput.ReadLine();
                Assert.StartsWith("/api/MSAConnectionSuccess ", line);
                Assert.Contains("LastSuccessfullConnectionServer=rabbit-b", line);
                Assert.Contains("msaId=" + msa.MsaConfig.GetMSAId(), line);
            }
            finally
            {
                // Killing the controller in finally means a failed assertion cannot leave it
                // running and holding the port.
                controller.Kill();
            }
        }
    }

    [Fact]
    public void AcronymPrompt_ClosedWithoutAnAcronym_IsNotShownAgainAtOnce()
    {
        // An empty acronym makes the MsaController constructor prompt for one.
        MsaConfigManager.setAcronymPersistance("");
        var prompts = new List<System.Windows.Forms.Form>();
        // The constructor runs on its own STA thread because its WinForms prompt blocks that
        // thread. The thread is a background thread so a hung prompt cannot keep the test process
        // alive.
        var load = new Thread(() => new MsaController()) { IsBackground = true };
        load.SetApartmentState(ApartmentState.STA);
        load.Start();
        // The user closes each prompt, as long as one comes within five seconds of the last.
        for (var i = 0; i < 50 && load.IsAlive && prompts.Count < 3; i++)
        {
            Thread.Sleep(100);
            var prompt = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
                               .FirstOrDefault(f => f.IsHandleCreated && f.Visible && !prompts.Contains(f));
            if (prompt == null) continue;
            prompts.Add(prompt);
            // The form is closed on its own thread through BeginInvoke, as a user closing it would
            // do.
            prompt.BeginInvoke(new Action(prompt.Close));
            i = 0;
        }
        var loaded = load.Join(5000);
        MsaConfigManager.setAcronymPersistance("clinique.clinicportal.example");
        // The constructor has to have finished, and the prompt must have appeared exactly once.
        Assert.Equal((true, 1), (loaded, prompts.Count));
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

[Collection("MSA")]
public sealed class RequestTests
{
    private readonly MsaFixture fixture;

    public RequestTests(MsaFixture fixture) => this.fixture = fixture;

    /// <summary>
    /// The request is serialized as a client would send it. The dispatcher's response is serialized
    /// and deserialized again so that it can be read as the concrete response type T.
    /// </summary>
    private static T Execute<T>(BaseMsaRequest request) =>
        NewtonsoftSerializer.DeserializeFromString<T>(NewtonsoftSerializer.SerializeToString(
            ListenerHandler.Execute(NewtonsoftSerializer.SerializeToString(request))));

    private static void AssertSignedBy(X509Certificate2 certificate, string xml, string text)
    {
        // Whitespace is preserved because any change to it alters the canonical form and makes the
        // digest check fail.
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(xml);
        // The signed text sits in the first ds:Object element, which is where an enveloping
        // signature carries its content.
        Assert.Equal(text, document.GetElementsByTagName("Object", SignedXml.XmlDsigNamespaceUrl)[0].InnerText);
        var signedXml = new SignedXml(document);
        signedXml.LoadXml(document.DocumentElement);
        // Passing true checks only the signature value against the certificate's key, without
        // validating the certificate chain.
        Assert.True(signedXml.CheckSignature(certificate, true));
    }

    [Fact]
    public void Certificates_AreListedAndRead()
    {
        var listed = Execute<ApiV1.ListRamqCertificatesResponse>(new ApiV1.ListRamqCertificatesRequest());
        // The fixture's certificate must be listed under its thumbprint with the name "Test
        // Doctor".
        Assert.Contains(listed.CertificateThumprints, c => c.ThumbPrint == fixture.Certificate.Thumbprint && c.CertificateName == "Test Doctor");

        var read = Execute<ApiV1.GetCertificatePublicKeyResponse>(new ApiV1.GetCertificatePublicKeyRequest { Thumbprint = fixture.Certificate.Thumbprint });
        Assert.Equal("Test Doctor", read.Certificate);
        Assert.Equal(fixture.Certificate.GetExpirationDateString(), read.Expiration);
    }

    [Theory]
    [InlineData(ESignatureType.Signature_S_ControlAckHash)]
    [InlineData(ESignatureType.Signature_I)]
    public void MessageAndToken_AreSignedWithTheCardKey(ESignatureType type)
    {
        // The environment PIN matches the request's PIN here. BadPin sets a different value; the
        // variable is process-wide, and tests in one xUnit collection run one after another, so
        // they do not interfere.
        Environment.SetEnvironmentVariable("MSA_SMARTCARD_PIN", "1234");
        var message = Execute<ApiV1.SignMessageWithCertificateKeyResponse>(new ApiV1.SignMessageWithCertificateKeyRequest
        {
            SignatureType = type,
            MessageToEncryptBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("hash-of-the-act")),
            DSQParams = new BaseDSQParams { CertificateThumbPrint = fixture.Certificate.Thumbprint, CertificatePin = "1234" }
        });
        Assert.Empty(message.Errors);
        // The Object element decodes back to the original text, so the message was signed as given
        // and not rehashed.
        AssertSignedBy(fixture.Certificate, message.EncryptedMessage, "hash-of-the-act");

        var token = Execute<ApiV1.SignTokenWithCertificateKeyResponse>(new ApiV1.SignTokenWithCertificateKeyRequest
        {
            SignatureType = type,
            Token = Convert.ToBase64String(Encoding.UTF8.GetBytes("timestamp-token")),
            CertificateThumbPrint = fixture.Certificate.Thumbprint,
            CertificatePin = "1234"
        });
        // Token signing reports the EncryptToken operation, whichever signature type was
        // requested.
        Assert.Equal(MsaRegisteredOperation.MSA_DSQ_EncryptToken, token.Operation);
        AssertSignedBy(fixture.Certificate, token.Signature, "timestamp-token");
    }

    [Fact]
    public void BadPin_IsAnInvalidPinErrorUntilTheCardIsLocked()
    {
        // The environment PIN differs from the request's "0000", so every call below is a wrong
        // PIN.
        Environment.SetEnvironmentVariable("MSA_SMARTCARD_PIN", "9876");
        // The local function sends the same token request and reduces the response to its error
        // codes.
        string[] Codes() => Execute<ApiV1.SignTokenWithCertificateKeyResponse>(new ApiV1.SignTokenWithCertificateKeyRequest
        {
            SignatureType = ESignatureType.Signature_I,
            Token = Convert.ToBase64String(Encoding.UTF8.GetBytes("t")),
            CertificateThumbPrint = fixture.Certificate.Thumbprint,
            CertificatePin = "0000"
        }).Errors.Select(e => e.Code).ToArray();

        // The first two wrong PINs give ClearNIPCache, and from the third call on the result is
        // KeyLocked. Two failures are therefore allowed before the lock, and the lock stays.
        Assert.Equal(new[] { "ClearNIPCache" }, Codes());
        Assert.Equal(new[] { "ClearNIPCache" }, Codes());
        Assert.Equal(new[] { "KeyLocked" }, Codes());
        Assert.Equal(new[] { "KeyLocked" }, Codes());
    }

    [Fact]
    public void UnknownOperationOrUnreadableJson_AnswersWithAnError()
    {
        // A bare request with the init operation has no handler in the dispatcher. The reply
        // carries the message exactly as spelled in the code.
        var unknown = NewtonsoftSerializer.DeserializeFromString<BaseMsaResponse>(NewtonsoftSerializer.SerializeToString(
            ListenerHandler.Execute(NewtonsoftSerializer.SerializeToString(new BaseMsaRequest(MsaRegisteredOperation.MSA_InitializeMSA)))));
        Assert.Equal("Unkown operation : MSA_InitializeMSA", unknown.Errors.Single().MessageFR);

        // Text that is not JSON still gives a response, with operation Unknown and a serialization
        // error, rather than an exception.
        var unreadable = ListenerHandler.Execute("{not json");
        Assert.Equal(MsaRegisteredOperation.Unknown, unreadable.Operation);
        Assert.StartsWith("Serialization Error:", unreadable.Errors.Single().MessageFR);

        // A thumbprint that is not in the store gives exactly one error instead of throwing.
        var missing = ListenerHandler.Execute(NewtonsoftSerializer.SerializeToString(new ApiV1.GetCertificatePublicKeyRequest { Thumbprint = "00" }));
        Assert.Single(missing.Errors);
    }
}

/// <summary>
///     The bus against the RabbitMQ server on this machine (user MSA), as the agent and a requester use it.
/// </summary>
[Collection("MSA")]
public sealed class BusTests : IDisposable
{
    private readonly MsaFixture fixture;
    /// <summary>
    /// The bus is handed ListenerHandler.Execute, so requests taken from the queue go through the
    /// same dispatcher that RequestTests calls directly.
    /// </summary>
    private readonly MsaRabbitMQBus bus = new MsaRabbitMQBus(ListenerHandler.Execute);
    /// <summary>
    /// The agent queue's name is derived from this id.
    /// </summary>
    private readonly string msaId = MsaConfigManager.GetMsaConfig().GetMSAId();

    public BusTests(MsaFixture fixture) => this.fixture = fixture;

    /// <summary>
    /// xUnit creates a new instance for every test, so each test's bus is stopped when that test
    /// ends.
    /// </summary>
    public void Dispose() => bus.Stop();

    /// <summary>
    ///     Publishes the request to the agent's queue, encrypted as the agent expects, and decrypts the reply
    ///     that comes back to the ReplyTo queue with the request's correlation id.
    /// </summary>
    private T Request<T>(BaseMsaRequest request)
    {
        var factory = new ConnectionFactory { HostName = "localhost", UserName = "MSA", Password = "<password>" };
        using (var connection = factory.CreateConnection())
        using (var channel = connection.CreateModel())
        using (var replied = new ManualResetEventSlim())
        {
            // A QueueDeclare call without arguments makes a server-named, exclusive, auto-delete
            // queue, which the broker removes when this connection closes.
            var replyQueue = channel.QueueDeclare().QueueName;
            string reply = null;
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (s, delivery) =>
            {
                // Only the reply carrying this request's correlation id is taken; any other
                // delivery on the queue is ignored.
                if (delivery.BasicProperties.CorrelationId == request.MessageID.ToString())
                {
                    // The reply is assigned on the consumer thread before the event is set, so the
                    // waiting thread sees it once Wait returns.
                    reply = MessageHelper.DecryptMessage(delivery.Body.ToArray());
                    replied.Set();
                }
            };
            // Consuming starts before publishing so that a fast reply cannot be missed; automatic
            // acknowledgement is on.
            channel.BasicConsume(replyQueue, true, consumer);

            var properties = channel.CreateBasicProperties();
            properties.CorrelationId = request.MessageID.ToString();
            properties.ReplyTo = replyQueue;
            // The default exchange "" routes by queue name, so the request goes straight to the
            // agent's queue.
            channel.BasicPublish("", MsaRabbitMQBus.GetQueueIdentifierFromMsaId(msaId), properties, MessageHelper.EncryptMessage(request));

            // If no reply arrives within 10 s, the test fails with "no reply" rather than
            // deserializing null.
            Assert.True(replied.Wait(10000), "no reply");
            return NewtonsoftSerializer.DeserializeFromString<T>(reply);
        }
    }

    [Fact]
    public void Requests_OnTheAgentQueue_AreAnsweredEncrypted_AndTheSelfTestPingSucceeds()
    {
        Environment.SetEnvironmentVariable("MSA_SMARTCARD_PIN", "1234");
        // Reconnect makes the bus start consuming the agent's queue on the local broker.
        bus.Reconnect(msaId, "localhost");

        Assert.True(Request<PingMsaResponse>(new PingMSARequest()).IsGood);
        Assert.Contains(Request<ApiV1.ListRamqCertificatesResponse>(new ApiV1.ListRamqCertificatesRequest()).CertificateThumprints,
                        c => c.ThumbPrint == fixture.Certificate.Thumbprint);
        Assert.Equal("Test Doctor", Request<ApiV1.GetCertificatePublicKeyResponse>(
            new ApiV1.GetCertificatePublicKeyRequest { Thumbprint = fixture.Certificate.Thumbprint }).Certificate);
        Assert.Contains("SignatureValue", Request<ApiV1.SignTokenWithCertificateKeyResponse>(new ApiV1.SignTokenWithCertificateKeyRequest
        {
            SignatureType = ESignatureType.Signature_I, Token = Convert.ToBase64String(Encoding.UTF8.GetBytes("t")),
            CertificateThumbPrint = fixture.Certificate.Thumbprint, CertificatePin = "1234"
        }).Signature);
        Assert.Contains("SignatureValue", Request<ApiV1.SignMessageWithCertificateKeyResponse>(new ApiV1.SignMessageWithCertificateKeyRequest
        {
            SignatureType = ESignatureType.Signature_S_ControlAckHash, MessageToEncryptBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("m")),
            DSQParams = new BaseDSQParams { CertificateThumbPrint = fixture.Certificate.Thumbprint, CertificatePin = "1234" }
        }).EncryptedMessage);
        // An operation with no handler comes back over the bus with errors, just as it does
        // through the direct call.
        Assert.NotEmpty(Request<BaseMsaResponse>(new BaseMsaRequest(MsaRegisteredOperation.MSA_InitializeMSA)).Errors);

        // the self-test of RabbitMqSelfTestTimer: a ping to itself through the monitoring queue
        Assert.True(bus.Emit<PingMsaResponse>(new PingMSARequest(), "MSA_" + msaId + "_Monitoring",
                                              MsaRabbitMQBus.GetQueueIdentifierFromMsaId(msaId), 4000)?.IsGood);
    }

    [Fact]
    public void Reconnect_WithinFifteenSeconds_IsThrottled()
    {
        // The first Reconnect succeeds; the second one, made at once, falls inside the throttle
        // window.
        bus.Reconnect(msaId, "localhost");
        Assert.Throws<ThrottleException>(() => bus.Reconnect(msaId, "localhost"));
        Assert.NotNull(bus.rabbitMqBus); // the connection is kept
    }
}
