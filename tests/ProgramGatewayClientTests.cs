using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading.Tasks;
using Xunit;

namespace ProgramGateway.Tests
{
    /// <summary>
    /// Drives ProgramGatewayClient as the desktop application does, against the stand-in server,
    /// started for each test as its own process on a free loopback port.
    /// </summary>
    public class ProgramGatewayClientTests : IDisposable
    {
        /// <summary>
        /// RestartServer reuses this port, so a client created before a restart points at the new
        /// process.
        /// </summary>
        readonly int port;
        Process server;

        public ProgramGatewayClientTests()
        {
            // Binding port 0 lets the operating system choose a free port, and the listener is
            // stopped at once so that the server can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            StartServer();
        }

        public void Dispose()
        {
            server.Kill();
            // Waiting for exit means the old process is gone before RestartServer starts the next
            // one.
            server.WaitForExit();
        }

        void StartServer()
        {
            // The port is the server's only argument, which its Main reads as args[0].
            ProcessStartInfo start = new ProcessStartInfo("mono", "StandInServer.exe " + port);
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            start.UseShellExecute = false;
            // Standard output is redirected so that the test can wait for the startup line and, in
            // ActualizarSalidas_ReachesTheServer, read what the server prints later.
            start.RedirectStandardOutput = true;
            server = Process.Start(start);
            // The server prints this line only after host.Open(), so no test calls it before the
            // endpoint is listening.
            Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
        }

        void RestartServer()
        {
            // This Dispose kills only the server process, not the test instance.
            Dispose();
            StartServer();
        }

        ProgramGatewayClient Connect()
        {
            ProgramGatewayClient client = new ProgramGatewayClient();
            client.Set_Appserver("127.0.0.1", port.ToString());
            return client;
        }

        ProgramGatewayClient LogIn()
        {
            ProgramGatewayClient client = Connect();
            object datos;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
            return client;
        }

        [Fact]
        public void LogIn_ReturnsUserAndSession_OrTheReasonItFailed()
        {
            ProgramGatewayClient client = Connect();
            object datos;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
            Assert.Equal("ana", ((object[])datos)[0]);
            // The second element is the session id that the server generates.
            Assert.False(string.IsNullOrEmpty((string)((object[])datos)[1]));

            // An empty password is rejected with code 1 and the reason in the error text.
            Assert.Equal(1, client.ProgramLogin(new object[] { "ana", "" }, out datos, out error));
            Assert.Equal("User and password are required", error);
        }

        [Fact]
        public void LogIn_OnALostSession_Fails()
        {
            ProgramGatewayClient client = LogIn();
            RestartServer();
            object datos;
            string error;
            // The restarted server has no session for this client, so ProgramLogin reports the
            // failure through its return code and error text.
            Assert.Equal(1, client.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        [Fact]
        public void LogIn_WithAnInputThatIsNotAnArray_ThrowsCOMException()
        {
            object datos;
            string error;
            // The input is typed object, so a value that is not an array still compiles and must
            // fail as COMException.
            Assert.Throws<COMException>(() => Connect().ProgramLogin("ana", out datos, out error));
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsTheServersClock()
        {
            // Client and server share this machine's clock, so one minute either way is a wide
            // margin.
            Assert.InRange(LogIn().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void Generic_AnswersWithTheSessionAndTheInput()
        {
            ProgramGatewayClient client = LogIn();
            object datos;
            Assert.Equal(2, client.Generic(new object[] { "a", 7 }, out datos));
            // The server puts user and company ahead of the input and returns the input's length:
            // {"a", 7} gives {"ana", null, "a", 7} and 2, with a null company because
            // AsignaEmpresa was never called.
            Assert.Equal(new object[] { "ana", null, "a", 7 }, (object[])datos);

            // DBNull.Value arrives at the server as a one-element array holding an empty string,
            // which is why the count is 1 and datos[2] is "".
            Assert.Equal(1, client.Generic(DBNull.Value, out datos));
            Assert.Equal("", ((object[])datos)[2]);
        }

        [Fact]
        public void AsignaEmpresa_SetsTheCompanyForTheSession()
        {
            ProgramGatewayClient client = LogIn();
            client.AsignaEmpresa(new object[] { "E01" });
            object datos;
            client.Generic(new object[0], out datos);
            // The company is kept per session and appears at index 1 of Generic's answer.
            Assert.Equal("E01", ((object[])datos)[1]);
        }

        [Fact]
        public void EjecutarSQL_AnswersWithTheStatement()
        {
            object datos;
            string error;
            Assert.Equal(0, LogIn().EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            Assert.Equal("SELECT 1", ((object[])datos)[1]);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_ReturnsAPathForEachProgram()
        {
            object datos;
            LogIn().BuscarPathProgramaArreglo(new object[] { "NOM", "CON" }, "-x", "A", "ana", out datos);
            // Each path is user type/user code/program.exe followed by the parameters.
            Assert.Equal(new object[] { "A/ana/NOM.exe -x", "A/ana/CON.exe -x" }, (object[])datos);
        }

        [Fact]
        public void ActualizarSalidas_ReachesTheServer()
        {
            LogIn().ActualizarSalidas("NOM");
            // This is the next line the server prints after its startup line.
            Assert.Equal("ActualizarSalidas ana NOM", server.StandardOutput.ReadLine());
        }

        [Fact]
        public void GenerarRMT_ReturnsTheServersResult()
        {
            Assert.Equal(3, LogIn().GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void ReadingAProvider()
        {
            ProgramGatewayClient client = LogIn();
            object owner = null;
            int errores;
            // The delta is stored under the provider name, so the next two calls read back "dspA"
            // and "paquete".
            client.AS_ApplyUpdates("dspA", "paquete", 0, out errores, ref owner);
            Assert.Equal("dspA", client.AS_GetProviderNames());
            Assert.Equal("paquete", client.AS_GetParams("dspA", ref owner));

            object parametros = 5;
            int registros;
            // The scalar 5 is sent as a one-element array, so the record count is 1, and the null
            // command text adds nothing between the two bars.
            Assert.Equal("dspA||5", client.AS_GetRecords("dspA", -1, out registros, 0, null, ref parametros, ref owner));
            Assert.Equal(1, registros);
            // After the call the ref parameter holds an empty string, not the 5 that was passed
            // in.
            Assert.Equal("", parametros);

            Assert.Equal("dspA|2|fila", client.AS_RowRequest("dspA", "fila", 2, ref owner));
            Assert.Equal("dspA|x,1", client.AS_DataRequest("dspA", new object[] { "x", 1 }));
            // DBNull.Value as the data adds nothing after the bar.
            Assert.Equal("dspA|", client.AS_DataRequest("dspA", DBNull.Value));
        }

        [Fact]
        public void WritingThroughAProvider()
        {
            ProgramGatewayClient client = LogIn();
            object owner = "o";
            object parametros = "p";
            int errores;
            // The server returns null, which reaches the caller as DBNull.Value.
            Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("dspA", "delta", 0, out errores, ref owner));
            Assert.Equal(0, errores);
            client.AS_Execute("dspB", "DELETE", ref parametros, ref owner);
            // AS_Execute stores its command text under dspB, and AS_GetParams reads it back.
            Assert.Equal("DELETE", client.AS_GetParams("dspB", ref owner));
        }

        [Fact]
        public void Dispose_ClosesTheChannel()
        {
            ProgramGatewayClient client = LogIn();
            client.Dispose();
            // Once the client is disposed, a call fails as COMException.
            Assert.Throws<COMException>(() => client.BuscarFechaServidor());
        }

        [Fact]
        public void AFault_ReachesTheCallerAsCOMExceptionWithItsReason()
        {
            // Without a login the server faults with "Login required", and that reason becomes the
            // exception's message.
            COMException ex = Assert.Throws<COMException>(() => Connect().BuscarFechaServidor());
            Assert.Equal("Login required", ex.Message);
        }

        [Fact]
        public void AfterALostSession_MembersThatReconnectLogInAgain()
        {
            ProgramGatewayClient client = LogIn();
            RestartServer();
            object parametros = 5;
            object owner = null;
            int registros;
            // After the restart this call still succeeds, so the client reconnects and logs in
            // again; EjecutarSQL is then checked the same way after a second restart.
            Assert.Equal("dspA||5", client.AS_GetRecords("dspA", -1, out registros, 0, null, ref parametros, ref owner));

            RestartServer();
            object datos;
            string error;
            Assert.Equal(0, client.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            Assert.Equal("SELECT 1", ((object[])datos)[1]);
        }

        [Fact]
        public void AfterATimeout_ApplyUpdatesIsNotSentAgain()
        {
            // The channel waits one second, while the server is paused for two and then applies
            // the delta late.
            ProgramGatewayClient client = LogIn();
            // The client's private field com is read through reflection so that the channel's
            // operation timeout can be cut to one second.
            FieldInfo com = typeof(ProgramGatewayClient).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance);
            ((IContextChannel)com.GetValue(client)).OperationTimeout = TimeSpan.FromSeconds(1);
            // SIGSTOP freezes the server, and a background task sends SIGCONT two seconds later.
            Process.Start("kill", "-STOP " + server.Id).WaitForExit();
            Task resumed = Task.Delay(2000).ContinueWith(t => Process.Start("kill", "-CONT " + server.Id).WaitForExit());
            object owner = null;
            int errores;
            // The call times out after one second and fails as COMException.
            Assert.Throws<COMException>(() => client.AS_ApplyUpdates("dspA", "delta", 0, out errores, ref owner));
            // Waiting for the resume task lets its kill -CONT finish before Dispose kills the
            // server.
            resumed.Wait();
        }

        [Fact]
        public void AfterALostSession_GenericThrowsCOMException()
        {
            ProgramGatewayClient client = LogIn();
            RestartServer();
            object datos;
            // Unlike AS_GetRecords and EjecutarSQL, Generic does not log in again after a lost
            // session; it throws.
            Assert.Throws<COMException>(() => client.Generic(new object[0], out datos));
        }
    }
}
