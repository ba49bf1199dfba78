using System;
using System.Collections.Generic;

namespace UtilesGenerales.Excepciones
{
    /// <summary>
    /// Excepción de negocio con un código; Lista acumula las excepciones asociadas.
    /// </summary>
    public class PeltezoException : Exception
    {
        public int Codigo { get; set; }
        public List<PeltezoException> Lista { get; set; } = new List<PeltezoException>();

        public PeltezoException(string pMensaje, Exception pInterna, int pCodigo)
            : base(pMensaje, pInterna)
        {
            Codigo = pCodigo;
        }

        public PeltezoException(string pMensaje, int pCodigo)
            : base(pMensaje)
        {
            Codigo = pCodigo;
        }
    }

    public class PsigException : PeltezoException
    {
        public PsigException(string pMensaje, Exception pInterna, int pCodigo) : base(pMensaje, pInterna, pCodigo) { }
        public PsigException(string pMensaje, int pCodigo) : base(pMensaje, pCodigo) { }
    }

    /// <summary>
    /// No se pudo abrir la conexión con la base de datos.
    /// </summary>
    public class ConnectionPsigException : PsigException
    {
        public ConnectionPsigException(string pMensaje, Exception pInterna, int pCodigo) : base(pMensaje, pInterna, pCodigo) { }
    }

    /// <summary>
    /// No se pudo comenzar la transacción sobre la conexión.
    /// </summary>
    public class TransactionPsigException : PsigException
    {
        public TransactionPsigException(string pMensaje, Exception pInterna, int pCodigo) : base(pMensaje, pInterna, pCodigo) { }
    }

    public class ConnectionPeltezoException : PeltezoException
    {
        public ConnectionPeltezoException(string pMensaje, Exception pInterna, int pCodigo) : base(pMensaje, pInterna, pCodigo) { }
    }
}
