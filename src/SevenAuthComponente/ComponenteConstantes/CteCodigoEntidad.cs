/*
 * Holds entity code strings; the value of Linscon is "LINSCOM", which does not match its name.
 */
using System;

namespace SevenAuthComponente.ComponenteConstantes
{
    public class CteCodigoEntidad
    {
        public const String Linscon = "LINSCOM";
        public const String Menu = "MENU";
        public const String Padnom = "PADNOM";
    }
}
