/*
 * Declares the gateway operations a COM caller can invoke. Arguments and results are typed as
 * object or string so that variants can pass through, and ProgramGatewayClient implements it by
 * forwarding each call to a service channel.
 */
using System;
using System.Runtime.InteropServices;

namespace ProgramGateway
{
    [ComVisible(true)]
    [System.Runtime.InteropServices.Guid("C8697764-43F7-4112-A0D8-B2F25BA4E85D")]
    public interface IGatewayClient
    {
        void Set_Appserver(string host, string port);

        /// <summary>
        /// Returns 0 on success and 1 on failure, and puts the error text in p_txtError.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
