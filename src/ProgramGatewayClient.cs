/*
 * Exposes a COM object that forwards provider calls (IAppServer) and gateway operations
 * (IGatewayClient) to a service channel. It turns variant arguments into object arrays and every
 * failure into a COMException. Set_Appserver must run first to create the channel. ProgramLogin
 * keeps its input so that InicializaServer can later rebuild the channel with the stored host and
 * port and log in again. Several methods respond to a CommunicationException, and two also to a
 * TimeoutException, by reconnecting and calling the service once more. The second attempt runs
 * inside the catch block, so an exception from it reaches the caller unconverted.
 */
using System;

using Midas;
using System.ServiceModel;
using System.Runtime.InteropServices;

using ProgramGateway.ServiceReference;


namespace ProgramGateway
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("3AD09B4E-C0E7-40CA-A2C0-F3B820C0FEB4")]
    [ProgId("KNmHclacBD.KNmHclac")]
    public class ProgramGatewayClient : IGatewayClient, IAppServer, IDisposable
    {
        /// <summary>
        /// Appended to the exception type name when a call fails by timeout, or by a communication
        /// failure in methods that don't retry. It tells the user the idle time was exceeded and
        /// asks them to log in again.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Service proxy created by Set_Appserver; it stays null until then, so every call before
        /// Set_Appserver fails. It is also cast to IClientChannel for Abort and Close.
        /// </summary>
        private IGatewayService com;
        /// <summary>
        /// Login input saved by ProgramLogin so that InicializaServer can repeat the same login
        /// after a reconnect.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Receives the login output and error text of the automatic re-login in InicializaServer;
        /// nothing else reads them.
        /// </summary>
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused by InicializaServer to rebuild
        /// the channel.
        /// </summary>
        string g_host;
        string g_port;

        #region IAppServer Members

        // Retorna un OleVariant (Variant)
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed by ref, so whatever the service writes into it reaches the
                // COM caller.
                object variant = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // Si viene nulo, retorna un DBNull (Variant Null)
                if (variant == null)
                { // Si el metodo no retorno nada, no se va a reconocer como un variant
                    return DBNull.Value;
                }
                return variant;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                // A service fault keeps its own message, without the type name prefix used for
                // other exceptions.
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // The channel is rebuilt and the login repeated, then the delta is sent once more;
                // if InicializaServer fails to log in, its COMException with the login error
                // leaves this catch instead.
                this.InicializaServer();
                object variant = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (variant == null)
                { // Si el metodo no retorno nada, no se va a reconocer como un variant
                    return DBNull.Value;
                }
                return variant;
            }
            catch (System.TimeoutException ex)
            {
                // The server may have applied the delta before the timeout, so it is not sent
                // again.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
            
        }
        // Retorna un OleVariant (Variant) 
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Null text is sent as an empty string rather than null.
            if (CommandText == null) { CommandText = ""; };
            if (Params is System.DBNull) { Params = ""; };

            // gP wraps a non-array Params: DBNull becomes {""}, a single value 5 becomes {5}, and
            // an object[] {a, b} is sent as that same array.
            object[] gP;
            if (Params is object[] && !(Params is System.DBNull))
            {
                gP = (object[])Params;
            }
            else
            {
                gP = new object[1];
                gP[0] = Params;
            }
             
            
            try
            {
                object variant = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref gP, ref OwnerData);
                // The caller's Params always comes back as an empty string, whatever the service
                // wrote into gP.
                Params = "";
                return variant;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                object variant = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref gP, ref OwnerData);
                Params = "";
                return variant;              
            }
            catch (System.TimeoutException)
            {
                // Unlike AS_ApplyUpdates, a read is retried after a timeout as well: re-login,
                // then the same request again.
                this.InicializaServer();
                object variant = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref gP, ref OwnerData);
                Params = "";
                return variant;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        // Retorna un OleVariant (Variant)
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] gP;
            // Data must be DBNull or an object[]; any other value makes this cast throw
            // InvalidCastException before the try, so the caller gets it unconverted.
            if (!(Data is System.DBNull))
            {
                gP = (object[])Data;
            }
            else
            {
                gP = new object[1];
                // DBNull is sent as a one-element array holding an empty string.
                gP[0] = "";
            }
            try
            {
              return com.AS_DataRequest(ProviderName, gP);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            
            catch (System.ServiceModel.CommunicationException)
            {
                // Reconnect and log in again, then repeat the request once.
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, gP);
            }
            catch (System.TimeoutException ex)
            {
                // This call is not retried after a timeout, unlike AS_GetRecords and EjecutarSQL.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        // Retorna un OleVariant (Variant)
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            
            catch (System.ServiceModel.CommunicationException)
            {
                // Same reconnect-once pattern as the other provider calls.
                this.InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        // Retorna un OleVariant (Variant)					
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch(System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // OwnerData is passed again on the retry and can carry values written by the
                // failed first attempt.
                this.InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        // Retorna un OleVariant (Variant)
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Reconnect, log in again and repeat the row request once.
                this.InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other IAppServer members, a communication failure here is not retried; it
        /// becomes a COMException carrying the exception's message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
           
        }
        #endregion

        /*** Login ***/
        private void InicializaServer()
        {
            // Rebuilds the channel before logging in, because the old proxy may be faulted after
            // the failure that led here.
            this.Set_Appserver(g_host, g_port);

            // A result of 1 means the login failed, whether the server refused it or the
            // channel could not reach the server.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Opens a new channel and stores both values for later reconnects. Calling it again
        /// aborts the previous channel, which nothing uses after it is replaced.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;

            // The old proxy is aborted rather than closed, so that a faulted channel does not
            // throw while being replaced.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }

            KactusDiscovery.ServiceWrapper<IGatewayService> wrap = new KactusDiscovery.ServiceWrapper<IGatewayService>(host, port);
            // From here on, every call goes through this new proxy.
            com = wrap.Channel;
        }

        // Retorna 0 - si funciono correctamente, 1 - si hubo errores
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so later reconnects reuse this input even
                // when this login fails.
                g_data_in = p_data_in;
                // A value that is not an object[] throws InvalidCastException, which the last
                // catch turns into a COMException with only the message.
                object[] pR = (object[])p_data_in;
                object[] arrDataOUT;
                // The service's result is returned unchanged; the comment above gives its meaning.
                int int_Resultado = com.ProgramLogin(pR, out arrDataOUT, out p_txtError);
                p_data_out = arrDataOUT;
                return int_Resultado;
                
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // A transport failure is a failed login: 1, with the error text in p_txtError.
                // p_data_out is then the integer 0, not an array.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (System.TimeoutException ex)
            {
                // A timeout is reported the same way as a transport failure: result 1, p_data_out
                // set to 0 and the exception text in p_txtError.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception ex)
            {
                // Any other failure, including a bad cast of p_data_in, is raised rather than
                // returned as 1.
                throw new COMException(ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrGenericIN;
            // DBNull is sent as {""}; any other value must be an object[], and this cast runs
            // outside the try, so a wrong type escapes as InvalidCastException.
            if (pDataIN is System.DBNull)
            {
                arrGenericIN = new object[1];
                arrGenericIN[0] = "";
            }
            else
            {
                arrGenericIN = (object[])pDataIN;
            }
            try
            {
                object[] arrGenericOUT;
                int resultado = com.Generic(arrGenericIN, out arrGenericOUT);
                pDataOUT = arrGenericOUT;
                return resultado;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // No retry: a broken channel is reported as an expired session, so the caller must
                // log in again itself.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch(System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // From here on, the type name and the text are separated by two spaces.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // Failures are not retried; each is mapped to a COMException as in
                // BuscarFechaServidor.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array argument reaches the caller as a
                // COMException with the type name and message.
                object[] arrPrograma = (object[])pArrPrograma;
                object[] arrDataOUT;
                // The strings pass to the service unchanged; only the out array is handed back as
                // an object for COM.
                com.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua, pStCodUsua, out arrDataOUT);
                pDataOUT = arrDataOUT;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {                
                object[] arrParams = (object[])pDataIN;                
                // The service's integer result is returned as-is.
                return com.GenerarRMT(arrParams);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  "  + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // pDataIN must be an object[]; a wrong type ends in the general catch.
                object[] arrParams = (object[])pDataIN;
                com.AsignaEmpresa(arrParams);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // The first attempt's cast is inside the try, so a non-array pDataIN becomes a
                // COMException rather than triggering a reconnect.
                object[] arrParams = (object[])pDataIN;
                object[] arrDataOUT;
                int resultado = com.EjecutarSQL(arrParams, out arrDataOUT, out pStError);
                pDataOUT = arrDataOUT;
                return resultado;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // After a communication failure, log in again, then cast and send the same
                // parameters once more.
                this.InicializaServer();
                object[] arrParams = (object[])pDataIN;
                object[] arrDataOUT;
                int resultado = com.EjecutarSQL(arrParams, out arrDataOUT, out pStError);
                pDataOUT = arrDataOUT;
                return resultado;
            }
            catch (System.TimeoutException)
            {
                // After a timeout the statement is also sent a second time following re-login, so
                // the service can receive it twice.
                this.InicializaServer();
                object[] arrParams = (object[])pDataIN;
                object[] arrDataOUT;
                int resultado = com.EjecutarSQL(arrParams, out arrDataOUT, out pStError);
                pDataOUT = arrDataOUT;
                return resultado;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #region Miembros de IDisposable

        public void Dispose()
        {
            // Dispose the client.
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                // A faulted channel is aborted because Close on a faulted WCF channel throws.
                // Otherwise Close ends the session cleanly. com keeps its reference afterwards, so
                // the object should not be used after Dispose.
                if (channel.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        #endregion
    }
}
