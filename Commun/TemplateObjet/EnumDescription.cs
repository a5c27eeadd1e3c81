using System;
using System.ComponentModel;

namespace TemplateObjet
{
    public static class EnumDescription
    {
        /// <summary>Le texte de l'attribut [Description] de la valeur, sinon son nom.</summary>
        public static string ReturnDescription(Enum value)
        {
            var champ = value.GetType().GetField(value.ToString());
            var attributs = champ == null ? new object[0] : champ.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributs.Length > 0 ? ((DescriptionAttribute)attributs[0]).Description : value.ToString();
        }
    }
}
