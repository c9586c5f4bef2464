using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using com.siemens.symphonia.ucc;
using com.siemens.symphonia.ucc.connector;
using UccProxyWS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UccProxyWS.Tests
{
    /// <summary>
    /// A client of the web service as its users drive it: one session, its requests, and the
    /// events it long-polls; events not asked for yet are kept for later.
    /// </summary>
    internal class Client
    {
        private readonly UccProxy proxy = new UccProxy();
        private readonly List<UccEvent> unread = new List<UccEvent>();

        internal string SessionId { get; private set; }
        internal string UserId { get; private set; }

        internal static Client OpenMock(params string[] nameValues)
        {
            SetExecutionMode("mock");
            return Open(nameValues);
        }

        /// <summary>A server-mode session with the parameters that match this machine's certificate.</summary>
        internal static Client OpenServer(string gruu = "sip:uccproxy@example.com;gruu", string port = "6001", string ocsServer = "localhost")
        {
            SetExecutionMode("ucma");
            InstallCertificate();
            return Open("user", "u", "password", "p", "clientversion", "1", "OcsServer", ocsServer, "OcsServer.Port", "5061",
                "AppServer.FQDN", "localhost", "AppServer.CertIssuer", "localhost",
                "TrustedApplication.Contact.Gruu", gruu, "TrustedApplication.Port", port);
        }

        /// <summary>A server-mode session logged in as the user, its login answered.</summary>
        internal static Client Login(string userId)
        {
            Client client = OpenServer();
            client.UserId = userId;
            client.Answer<LoginUserResponse>(client.Execute(new com.siemens.symphonia.ucma.LoginUserRequest(userId, userId, "p", com.siemens.symphonia.ucc.enums.PresenceStatus.unknown)));
            return client;
        }

        private static Client Open(params string[] nameValues)
        {
            Client client = new Client();
            List<SessionParameter> parameters = new List<SessionParameter>();
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                parameters.Add(new SessionParameter { Name = nameValues[i], Value = nameValues[i + 1] });
            }
            string sessionId, errorCode;
            Assert.True(client.proxy.SessionOpen(parameters.ToArray(), out sessionId, out errorCode), errorCode);
            client.SessionId = sessionId;
            return client;
        }

        /// <summary>
        /// The appSetting that UccSession reads. Mono hands out read-only copies of it, made anew from
        /// the configuration it has loaded, so the setting is changed there.
        /// </summary>
        private static void SetExecutionMode(string mode)
        {
            object configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration configuration = (Configuration)configSystem.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configSystem);
            configuration.AppSettings.Settings["executionMode"].Value = mode;
        }

        private static bool certificateInstalled;

        private static void InstallCertificate()
        {
            if (certificateInstalled) return;
            string script = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../tools/install-cert.sh");
            Process process = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\"") { UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            certificateInstalled = true;
        }

        internal UccProxy Proxy { get { return proxy; } }

        /// <summary>Sends the request; returns the request id of its immediate RequestResponse.</summary>
        internal string Execute(UccRequest request)
        {
            UccResponse response = proxy.Exceute(SessionId, request);
            Assert.True(response is RequestResponse, response.ToString());
            return response.RequestId;
        }

        /// <summary>The next event that matches, waiting at most the given seconds.</summary>
        internal T Next<T>(Func<T, bool> match = null, int seconds = 15) where T : UccEvent
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T found = unread.OfType<T>().FirstOrDefault(e => match == null || match(e));
                if (found != null)
                {
                    unread.Remove(found);
                    return found;
                }
                Assert.True(DateTime.Now < deadline, "no " + typeof(T).Name + " within " + seconds + " s; unread: " + String.Join("; ", unread));
                UccEvent[] events = proxy.WaitForMultipleEvents(SessionId);
                Assert.NotNull(events);
                unread.AddRange(events);
            }
        }

        /// <summary>The answer to the request with this id.</summary>
        internal T Answer<T>(string requestId) where T : UccEvent
        {
            UccEvent answer = Next<UccEvent>(e => (e as UccResponse)?.RequestId == requestId);
            Assert.IsType<T>(answer);
            return (T)answer;
        }

        internal void Close()
        {
            proxy.SessionClose(SessionId);
        }
    }
}
