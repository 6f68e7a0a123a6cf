/*
 * Connects to the application server at the host and port given as the first two arguments, logs
 * in with the next two as user and password, and prints the login result and the server's date.
 */
using System;
using System.Runtime.InteropServices;
using ProgramGateway;

namespace Example
{
    /// <summary>
    /// Does the desktop application's part: Example.exe host port user password.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ProgramGatewayClient client = new ProgramGatewayClient();
            try
            {
                client.Set_Appserver(args[0], args[1]);
                object datos;
                string error;
                // The return code, 0 on success, is printed with the error text.
                Console.WriteLine("Login: " + client.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error) + " " + error);
                Console.WriteLine("Server date: " + client.BuscarFechaServidor());
            }
            catch (COMException ex)
            {
                // Failures from the client's calls reach this program as COMException.
                Console.WriteLine(ex.Message);
            }
            client.Dispose();
        }
    }
}
