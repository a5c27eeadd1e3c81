using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Fenêtre de réglage d'une imprimante : la liste des imprimantes et la case « E-mail ». Non modale ;
    /// sa fenêtre parente est désactivée tant qu'elle est ouverte.
    /// </summary>
    public class SaisieParamDriver : Form
    {
        private readonly ListBox _Liste = new ListBox() { Dock = DockStyle.Fill };
        private readonly CheckBox _Email = new CheckBox() { Dock = DockStyle.Bottom, Text = "E-mail" };
        private List<Tuple<string, object>> _Elements = new List<Tuple<string, object>>();

        /// <summary>Levé à chaque changement de l'imprimante choisie ou de la case « E-mail », dès qu'une imprimante est choisie.</summary>
        public event EventHandler SelectionChanged;

        /// <summary>Levé à la fermeture, une fois la fenêtre parente réactivée.</summary>
        public event EventHandler ApresParentReactive;

        public SaisieParamDriver(string title)
        {
            Text = title;
            Width = 320;
            Height = 240;
            Controls.Add(_Liste);
            Controls.Add(_Email);
            _Liste.SelectedIndexChanged += Changement;
            _Email.CheckedChanged += Changement;
        }

        private void Changement(object sender, EventArgs e)
        {
            if (Selected != null)
                SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public List<Tuple<string, object>> Liste
        {
            get { return _Elements; }
            set
            {
                _Elements = value;
                _Liste.Items.Clear();
                foreach (var e in value)
                    _Liste.Items.Add(e.Item1);
            }
        }

        /// <summary>L'imprimante choisie, null si aucune ; à l'écriture, l'élément de la liste de même nom est choisi.</summary>
        public Tuple<string, object> Selected
        {
            get { return _Liste.SelectedIndex < 0 ? null : _Elements[_Liste.SelectedIndex]; }
            set { _Liste.SelectedIndex = value == null ? -1 : _Elements.FindIndex(e => e.Item1 == value.Item1); }
        }

        public bool Email
        {
            get { return _Email.Checked; }
            set { _Email.Checked = value; }
        }

        /// <summary>Affiche la fenêtre, possédée par la fenêtre parente (qui peut être null) ; la parente est désactivée jusqu'à la fermeture.</summary>
        public void ShowOwned(Form parent)
        {
            if (parent != null)
            {
                Owner = parent;
                parent.Enabled = false;
            }
            FormClosed += (s, e) =>
            {
                if (parent != null)
                {
                    parent.Enabled = true;
                    parent.Activate();
                }
                ApresParentReactive?.Invoke(this, EventArgs.Empty);
            };
            Show();
        }
    }
}
