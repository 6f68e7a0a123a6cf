// Stand-in for the application server, which is not in this repository: the real one is a whole
// business server with its database. It hosts IGatewayService with the binding that
// ServiceWrapper<T> builds, one instance per session, and answers each call from its inputs.
// Mono's formatter ignores ServiceKnownType, so values typed object are answered as strings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using ProgramGateway.ServiceReference;

namespace StandInServer
{
    // Under Mono, a FaultException reaches the client with its reason only when exception
    // details are included.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class GatewayService : IGatewayService
    {
        readonly string sesion = Guid.NewGuid().ToString("N");
        string usuario;
        string empresa;
        /// <summary>
        /// Each provider's data packet, as last written by AS_ApplyUpdates or AS_Execute.
        /// </summary>
        readonly Dictionary<string, object> paquetes = new Dictionary<string, object>();

        static void Main(string[] args)
        {
            string address = "net.tcp://127.0.0.1:" + args[0] + "/";
            ServiceHost host = new ServiceHost(typeof(GatewayService));
            host.AddServiceEndpoint(typeof(IGatewayService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            Console.WriteLine("Listening on " + address);
            Thread.Sleep(Timeout.Infinite);
        }

        void ExigirLogin()
        {
            if (usuario == null)
            {
                throw new FaultException("Login required");
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string user = pDataIN.Length > 0 ? pDataIN[0] as string : null;
            string password = pDataIN.Length > 1 ? pDataIN[1] as string : null;
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                pDataOUT = new object[0];
                pStError = "User and password are required";
                return 1;
            }
            usuario = user;
            pDataOUT = new object[] { user, sesion };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            ExigirLogin();
            pDataOUT = new object[] { usuario, empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            ExigirLogin();
            pDataOUT = new object[] { empresa, pDataIN[0] };
            pStError = "";
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            ExigirLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            ExigirLogin();
            Console.WriteLine("ActualizarSalidas " + usuario + " " + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            ExigirLogin();
            pDataOUT = pArrPrograma.Select(programa => (object)(pStTipUsua + "/" + pStCodUsua + "/" + programa + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            ExigirLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            ExigirLogin();
            empresa = (string)pDataIN[0];
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            ExigirLogin();
            paquetes[ProviderName] = Delta;
            ErrorCount = 0;
            return null;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            ExigirLogin();
            paquetes[ProviderName] = CommandText;
        }

        public object AS_GetProviderNames()
        {
            ExigirLogin();
            return string.Join(",", paquetes.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            ExigirLogin();
            object paquete;
            paquetes.TryGetValue(ProviderName, out paquete);
            return paquete;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            ExigirLogin();
            RecsOut = Params.Length;
            return ProviderName + "|" + CommandText + "|" + string.Join(",", Params);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            ExigirLogin();
            return ProviderName + "|" + RequestType + "|" + Row;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            ExigirLogin();
            return ProviderName + "|" + string.Join(",", Data);
        }
    }
}
