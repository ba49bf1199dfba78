/*
 * Decides whether a password meets the rules set for one installation, or for every installation
 * of a user, and builds the message that lists those rules. CargarCriterios reads the rules into
 * static fields and must run before GetCantidadCorroborada or RetornarError, which only read them.
 * Because the fields are static, every caller in the process shares the last set loaded. The
 * boolean rules combine by OR across installations, and the minimum length takes the largest value
 * found.
 */
using Recursos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SevenAuthComponente
{
    public static class UtilesValidezPassword
    {
        #region Variables
        private static bool ActivarCriterioNumero = false;
        private static bool ActivarCriterioMayuscula = false;
        private static bool ActivarCriterioMinuscula = false;
        private static bool ActivarCriterioSimbolos = false;
        /// <summary>
        /// -1 means there is no length rule; any higher value is checked as a minimum.
        /// </summary>
        private static int ActivarCriterioMinimoLargo = -1;

        /// <summary>
        /// Digits 0 to 9, filled only when the number rule is on; GetCantidadCorroborada reads this
        /// list only under that same flag.
        /// </summary>
        private static List<int> Numeros;

        #endregion

        #region Metodos Publicos
        public static void CargarCriterios(string pUsuarioPsig, long? pIdInstalacion, string pConnectionStringSistema)
        {
            string conn = pConnectionStringSistema;
            List<long> lista = new List<long>();
            // Without an installation id, the rules from every installation linked to the user are
            // merged.
            if (!pIdInstalacion.HasValue)
            {
                ComponenteUsuario usr = new ComponenteUsuario(conn);
                var data = usr.UsuarioGet(pUsuarioPsig);
                var listaDatos = data.InstalacionUsuario.ToList();
                foreach (var item in listaDatos)
                {
                    lista.Add(item.IdInstalacion);
                }
            }
            else
            {
                lista.Add(pIdInstalacion.Value);
            }


            ComponenteParametroGlobalEmpresaUsuario comParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(conn);

            ComponenteInstalacion comInstalacion = new ComponenteInstalacion(conn);

            // Reset so that rules from an earlier load do not carry into this one.
            ActivarCriterioNumero = false;
            ActivarCriterioMayuscula = false;
            ActivarCriterioMinuscula = false;
            ActivarCriterioSimbolos = false;
            ActivarCriterioMinimoLargo = -1;
            foreach (var item in lista)
            {
                var dato = comInstalacion.InstalacionGet(item);
                // Once a rule is on, it is not queried again. For example, two installations
                // answering false and then true for uppercase leave that rule on.
                if (!ActivarCriterioNumero)
                {
                    ActivarCriterioNumero = comParametroGlobalEmpresaUsuario.GetContraseñaExigeNumero(dato.IdEmpresaGenerica);
                }
                if (!ActivarCriterioMayuscula)
                {
                    ActivarCriterioMayuscula = comParametroGlobalEmpresaUsuario.GetContraseñaExigeMayusculas(dato.IdEmpresaGenerica);
                }
                if (!ActivarCriterioMinuscula)
                {
                    ActivarCriterioMinuscula = comParametroGlobalEmpresaUsuario.GetContraseñaExigeMinusculas(dato.IdEmpresaGenerica);
                }
                if (!ActivarCriterioSimbolos)
                {
                    ActivarCriterioSimbolos = comParametroGlobalEmpresaUsuario.GetContraseñaExigeSimbolos(dato.IdEmpresaGenerica);
                }
                // Keeps the largest minimum, so lengths 6 and 8 give 8. With no installations
                // every flag stays off and the length stays -1, so any value passes.
                int cantUsuario = comParametroGlobalEmpresaUsuario.GetContraseñaLargoMinimo(dato.IdEmpresaGenerica);
                if (ActivarCriterioMinimoLargo < cantUsuario)
                {
                    ActivarCriterioMinimoLargo = cantUsuario;
                }
            }

            if (ActivarCriterioNumero)
            {
                Numeros = new List<int>();
                for (int i = 0; i < 10; i++)
                {
                    Numeros.Add(i);
                }
            }
        }

        public static bool GetCantidadCorroborada(object value)
        {
            // Counts each active rule and each rule satisfied; the value passes only when the two
            // counts match.
            int cantRequerida = 0;
            int cantCorroborada = 0;

            if (ActivarCriterioNumero)
            {
                cantRequerida += 1;
                string cadena = value.ToString();
                for (int i = 0; i < Numeros.Count; i++)
                {
                    if (cadena.Contains(Numeros[i].ToString()))
                    {
                        cantCorroborada += 1;
                        break;
                    }
                }
            }

            if (ActivarCriterioMayuscula)
            {
                cantRequerida += 1;
                string cadena = value.ToString();
                for (int i = 0; i < cadena.ToList().Count; i++)
                {
                    int dato;
                    bool dato2 = Int32.TryParse(cadena[i].ToString(), out dato);
                    // A character counts as uppercase when it is a letter, does not parse as a
                    // digit, and is unchanged by ToUpper; the lowercase check below does the same
                    // with ToLower.
                    if (cadena[i].ToString().Equals(cadena[i].ToString().ToUpper()) && !dato2 && char.IsLetter(cadena[i]))
                    {
                        cantCorroborada += 1;
                        break;
                    }
                }

            }
            if (ActivarCriterioMinuscula)
            {
                cantRequerida += 1;
                string cadena = value.ToString();
                for (int i = 0; i < cadena.ToList().Count; i++)
                {
                    int dato;
                    bool dato2 = Int32.TryParse(cadena[i].ToString(), out dato);
                    if (cadena[i].ToString().Equals(cadena[i].ToString().ToLower()) && !dato2 && char.IsLetter(cadena[i]))
                    {
                        cantCorroborada += 1;
                        break;
                    }
                }

            }
            if (ActivarCriterioSimbolos)
            {
                cantRequerida += 1;
                string cadena = value.ToString();
                for (int i = 0; i < cadena.ToList().Count; i++)
                {
                    int dato;
                    bool dato2 = Int32.TryParse(cadena[i].ToString(), out dato);
                    // Any character that is neither a letter nor parses as a digit counts as a
                    // symbol.
                    bool dato3 = char.IsLetter(cadena[i]);
                    if (!dato3 && !dato2)
                    {
                        cantCorroborada += 1;
                        break;
                    }
                }

            }
            if (ActivarCriterioMinimoLargo > -1)
            {
                cantRequerida += 1;
                // Length is measured on value.ToString(), and the bound is inclusive: a minimum of
                // 8 accepts exactly 8 characters.
                if (value.ToString().Length >= ActivarCriterioMinimoLargo)
                {
                    cantCorroborada += 1;
                }
            }

            if (cantCorroborada == cantRequerida)
                return true;
            else
                return false;
        }

        public static string RetornarError()
        {
            // Fragments follow the order number, uppercase, symbol, lowercase, length. Commas join
            // them, and the _Y text comes before the last one.
            string retornar = Entidades._ErrorContraseña;

            if (ActivarCriterioNumero)
            {
                retornar += Entidades._Numero;
            }
            if (ActivarCriterioMayuscula)
            {
                if (ActivarCriterioNumero)
                {
                    if (!ActivarCriterioSimbolos && !ActivarCriterioMinuscula && ActivarCriterioMinimoLargo == -1)
                        retornar += Entidades._Y;
                    else
                        retornar += ",";
                }
                retornar += Entidades._Mayuscula;
            }
            if (ActivarCriterioSimbolos)
            {
                if (ActivarCriterioNumero || ActivarCriterioMayuscula)
                {
                    if (!ActivarCriterioMinuscula && ActivarCriterioMinimoLargo == -1)
                        retornar += Entidades._Y;
                    else
                        retornar += ",";
                }
                retornar += Entidades._Simbolo;
            }
            if (ActivarCriterioMinuscula)
            {
                if (ActivarCriterioNumero || ActivarCriterioMayuscula || ActivarCriterioSimbolos)
                {
                    if (ActivarCriterioMinimoLargo == -1)
                        retornar += Entidades._Y;
                    else
                        retornar += ",";
                }
                retornar += Entidades._Minuscula;
            }
            if (ActivarCriterioMinimoLargo > -1)
            {
                if (ActivarCriterioMayuscula || ActivarCriterioNumero || ActivarCriterioSimbolos || ActivarCriterioMinuscula)
                    retornar += Entidades._Y;
                // Shows one less than the stored minimum. With the number rule, the uppercase rule
                // and a minimum of 8 active, the result is _ErrorContraseña, _Numero, a comma,
                // _Mayuscula, _Y, then _LargoMin and 7.
                retornar += Entidades._LargoMin + " " + (ActivarCriterioMinimoLargo - 1);
            }
            return retornar;
        }

        #endregion
    }
}
