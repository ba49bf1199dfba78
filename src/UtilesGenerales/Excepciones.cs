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
}
