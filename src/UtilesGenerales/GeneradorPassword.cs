using System;

namespace UtilesGenerales
{
    /// <summary>
    /// Desafío del usuario SYSTEM: una semilla (de la fecha o de la hora) da una matriz de 5x5 dígitos; la respuesta
    /// es el número que forman los dígitos de su diagonal principal, leídos de arriba a abajo.
    /// </summary>
    public class GeneradorPassword
    {
        private const int Dimension = 5;

        public int GetSemillaFecha()
        {
            return Int32.Parse(DateTime.Now.ToString("yyyyMMdd"));
        }

        public int GetSemillaHora()
        {
            return Int32.Parse(DateTime.Now.ToString("yyyyMMddHH"));
        }

        /// <summary>
        /// Matriz de dígitos de la semilla (generador congruencial lineal: la misma semilla da siempre la misma matriz).
        /// </summary>
        public int[,] DameMatriz(int pSemilla)
        {
            int[,] vMatriz = new int[Dimension, Dimension];
            long vEstado = pSemilla & 0x7fffffff;
            for (int i = 0; i < Dimension; i++)
            {
                for (int j = 0; j < Dimension; j++)
                {
                    vEstado = (vEstado * 1103515245 + 12345) & 0x7fffffff;
                    vMatriz[i, j] = (int)((vEstado >> 16) % 10);
                }
            }
            return vMatriz;
        }

        public bool ValidoNumero(int pEntrada, int pSemilla)
        {
            int[,] vMatriz = DameMatriz(pSemilla);
            int vRespuesta = 0;
            for (int i = 0; i < Dimension; i++)
                vRespuesta = vRespuesta * 10 + vMatriz[i, i];
            return pEntrada == vRespuesta;
        }
    }
}
