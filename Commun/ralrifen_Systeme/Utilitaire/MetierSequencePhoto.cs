using System.IO;
using RepGestionBase;

namespace ralrifen_Systeme.Utilitaire
{
    /// <summary>Les photos des séquences ; leur contenu est gardé en base (photo.data).</summary>
    public class MetierSequencePhoto
    {
        /// <summary>Le contenu de la photo, null quand elle n'en a pas.</summary>
        public static Stream GetPhotoStream(ContexteMetier ctx, ulong noPhoto, PhotoSize size)
        {
            var data = ctx.SqlScalar("SELECT data FROM photo WHERE no_photo = @p0", (long)noPhoto) as byte[];
            return data == null ? null : new MemoryStream(data);
        }
    }
}
