/*
 * Holds a report title and its text lines and lays them out top to bottom, one line per step, in a
 * fixed monospaced font. The output goes either to a named printer through PrintDocument or into a
 * PDF file through PDFsharp. Both paths fill a page until the next line would pass the bottom
 * margin, then carry on from the first unprinted line on a new page.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CustomReports
{
    /// <summary>Les lignes d'un état prêtes à sortir, sur une imprimante ou dans un PDF.</summary>
    public class RapportRendu
    {
        private const string Police = "DejaVu Sans Mono";
        private const float Marge = 10;

        public string Titre { get; private set; }
        public List<string> Lignes { get; private set; }

        public RapportRendu(string titre, List<string> lignes)
        {
            Titre = titre;
            Lignes = lignes;
        }

        /// <summary>Imprime les lignes sur l'imprimante nommée (System.Drawing.Printing), en points, autant de pages qu'il faut.</summary>
        public void Print(string printerName)
        {
            using (var doc = new PrintDocument())
            using (var police = new Font(Police, 9))
            {
                doc.DocumentName = Titre;
                doc.PrinterSettings.PrinterName = printerName;
                int suivante = 0;
                doc.PrintPage += (s, e) =>
                {
                    e.Graphics.PageUnit = GraphicsUnit.Point;
                    float hauteur = police.GetHeight(e.Graphics);
                    // To convert, multiply by 0.72: an A4 height of 1169 hundredths gives about
                    // 841.7 points, and after the 10-point margin the bottom is 831.7.
                    float bas = e.PageBounds.Height * 0.72f - Marge; // PageBounds : centièmes de pouce
                    float y = Marge;
                    // The y == Marge test always lets the first line of a page through, even if it
                    // is taller than the page. A page is therefore never empty and printing always
                    // advances.
                    while (suivante < Lignes.Count && (y + hauteur <= bas || y == Marge))
                    {
                        e.Graphics.DrawString(Lignes[suivante++], police, Brushes.Black, Marge, y);
                        y += hauteur;
                    }
                    e.HasMorePages = suivante < Lignes.Count;
                };
                doc.Print();
            }
        }

        /// <summary>Écrit les lignes dans un PDF aux pages de la taille donnée (en millimètres).</summary>
        public void SavePDF(XRect taille, string chemin)
        {
            PolicesDejaVu.Installer();
            using (var doc = new PdfDocument())
            {
                doc.Info.Title = Titre;
                var police = new XFont(Police, 7);
                double hauteur = police.GetHeight();
                int suivante = 0;
                // The do-while makes at least one page, so an empty report still gives a one-page
                // PDF.
                do
                {
                    var page = doc.AddPage();
                    page.Width = XUnit.FromMillimeter(taille.Width);
                    page.Height = XUnit.FromMillimeter(taille.Height);
                    double bas = page.Height.Point - Marge;
                    using (var g = XGraphics.FromPdfPage(page))
                    {
                        double y = Marge;
                        while (suivante < Lignes.Count && (y + hauteur <= bas || y == Marge))
                        {
                            // Unlike Print, y advances before drawing, since PDFsharp's default
                            // format takes the point as the text baseline. The bottom test still
                            // uses the position before the increment.
                            y += hauteur;
                            g.DrawString(Lignes[suivante++], police, XBrushes.Black, Marge, y);
                        }
                    }
                }
                while (suivante < Lignes.Count);
                doc.Save(chemin);
            }
        }
    }
}
