/*
 * Holds a code with its description, Rubro and Tipo strings; three of the properties take
 * localized display labels from keys in the Entidades resource class.
 */
using System.ComponentModel.DataAnnotations;
using Recursos;

namespace SevenAuthComponente.Peltezo
{
    public class CodigoDescripcion
    {
        [Display(Name = "CodigoDescripcion_Codigo_Display", ResourceType = typeof(Entidades))]
        public string Codigo { get; set; }
        [Display(Name = "CodigoDescripcion_Descripcion_Display", ResourceType = typeof(Entidades))]
        public string Descripcion { get; set; }
        [Display(Name = "CodigoDescripcion_Rubro_Display", ResourceType = typeof(Entidades))]
        public string Rubro { get; set; }
        /// <summary>
        /// Tipo has no Display attribute, so it gets no resource-based label.
        /// </summary>
        public string Tipo { get; set; }
    }
}
