// Stand-in: the SMTP mail server to which the e-mail channel (SevenAuthComponente.Utiles.ManejadorCanalEmail) sends.
// A plain SMTP server on 127.0.0.1 that accepts every message (and any AUTH LOGIN/PLAIN) and keeps it in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ServidorSmtp
{
    /// <summary>
    /// Un mensaje recibido: remitente, destinatarios (sobre SMTP), usuario con que se autenticó y datos crudos.
    /// </summary>
    public class MensajeSmtp
    {
        public string Remitente;
        public List<string> Destinatarios = new List<string>();
        public string Usuario;
        public string Clave;
        public string Datos;
    }

    /// <summary>
    /// Servidor SMTP en 127.0.0.1, en el puerto dado o en uno libre (Puerto). Se detiene con Dispose.
    /// </summary>
    public class Servidor : IDisposable
    {
        private readonly TcpListener mEscucha;
        public readonly List<MensajeSmtp> Mensajes = new List<MensajeSmtp>();
        public int Puerto { get { return ((IPEndPoint)mEscucha.LocalEndpoint).Port; } }

        public Servidor(int pPuerto = 0)
        {
            mEscucha = new TcpListener(IPAddress.Loopback, pPuerto);
            mEscucha.Start();
            Task.Run(Aceptar);
        }

        private async Task Aceptar()
        {
            try
            {
                while (true)
                {
                    TcpClient vCliente = await mEscucha.AcceptTcpClientAsync();
                    _ = Task.Run(() => Atender(vCliente));
                }
            }
            catch (Exception) { } // el servidor se detuvo
        }

        private void Atender(TcpClient pCliente)
        {
            using (pCliente)
            using (NetworkStream vFlujo = pCliente.GetStream())
            using (var vLector = new StreamReader(vFlujo, Encoding.ASCII))
            using (var vEscritor = new StreamWriter(vFlujo, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                pCliente.ReceiveTimeout = 10000;
                var vMensaje = new MensajeSmtp();
                string vUsuario = null, vClave = null;
                vEscritor.WriteLine("220 localhost ServidorSmtp");
                try
                {
                    string vLinea;
                    while ((vLinea = vLector.ReadLine()) != null)
                    {
                        string[] vPartes = vLinea.Split(' ');
                        string vComando = vPartes[0].ToUpperInvariant();
                        if (vComando == "EHLO")
                        {
                            vEscritor.WriteLine("250-localhost");
                            vEscritor.WriteLine("250 AUTH LOGIN PLAIN");
                        }
                        else if (vComando == "HELO" || vComando == "NOOP")
                            vEscritor.WriteLine("250 OK");
                        else if (vComando == "AUTH" && vPartes.Length > 1 && vPartes[1].ToUpperInvariant() == "PLAIN")
                        {
                            string[] vDatos = Base64(vPartes.Length > 2 ? vPartes[2] : Pedir(vLector, vEscritor, "")).Split('\0');
                            vUsuario = vDatos[1];
                            vClave = vDatos[2];
                            vEscritor.WriteLine("235 Authenticated");
                        }
                        else if (vComando == "AUTH")
                        {
                            vUsuario = Base64(vPartes.Length > 2 ? vPartes[2] : Pedir(vLector, vEscritor, "VXNlcm5hbWU6"));
                            vClave = Base64(Pedir(vLector, vEscritor, "UGFzc3dvcmQ6"));
                            vEscritor.WriteLine("235 Authenticated");
                        }
                        else if (vComando == "MAIL")
                        {
                            vMensaje = new MensajeSmtp { Remitente = Direccion(vLinea), Usuario = vUsuario, Clave = vClave };
                            vEscritor.WriteLine("250 OK");
                        }
                        else if (vComando == "RCPT")
                        {
                            vMensaje.Destinatarios.Add(Direccion(vLinea));
                            vEscritor.WriteLine("250 OK");
                        }
                        else if (vComando == "DATA")
                        {
                            // DATA is taken without checking that MAIL and RCPT came first, and
                            // the message is kept even with no recipients, where a standard SMTP
                            // server answers 503 to commands out of sequence.
                            vEscritor.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            var vDatos = new StringBuilder();
                            while ((vLinea = vLector.ReadLine()) != ".")
                                vDatos.Append(vLinea.StartsWith("..") ? vLinea.Substring(1) : vLinea).Append("\r\n");
                            vMensaje.Datos = vDatos.ToString();
                            lock (Mensajes)
                                Mensajes.Add(vMensaje);
                            vEscritor.WriteLine("250 OK");
                        }
                        else if (vComando == "RSET")
                        {
                            vMensaje = new MensajeSmtp();
                            vEscritor.WriteLine("250 OK");
                        }
                        else if (vComando == "QUIT")
                        {
                            vEscritor.WriteLine("221 Bye");
                            break;
                        }
                        else
                            vEscritor.WriteLine("502 Command not implemented");
                    }
                }
                catch (Exception) { } // el cliente cerró o no respondió
            }
        }

        private static string Pedir(StreamReader pLector, StreamWriter pEscritor, string pPregunta)
        {
            pEscritor.WriteLine("334 " + pPregunta);
            return pLector.ReadLine();
        }

        private static string Base64(string pTexto)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(pTexto));
        }

        private static string Direccion(string pLinea)
        {
            int vDesde = pLinea.IndexOf('<');
            return pLinea.Substring(vDesde + 1, pLinea.IndexOf('>') - vDesde - 1);
        }

        public void Dispose()
        {
            mEscucha.Stop();
        }
    }
}
