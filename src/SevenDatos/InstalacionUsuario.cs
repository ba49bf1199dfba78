/*
 * Link between an Instalacion and a Usuario, keyed by (IdInstalacion, IdUsuario).
 */
namespace SevenDatos
{
    public partial class InstalacionUsuario
    {
        public long IdInstalacion { get; set; }
        public long IdUsuario { get; set; }

        public virtual Instalacion Instalacion { get; set; }
        public virtual Usuario Usuario { get; set; }
    }
}
