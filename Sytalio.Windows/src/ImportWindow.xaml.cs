/*
 * Modal dialog that reads a key from a password box and a display name, and builds a Profile from
 * them. The caller reads Result after DialogResult becomes true.
 */
using System.Linq;
using System.Windows;
using Sytalio.Core;
namespace Sytalio.Windows;

public partial class ImportWindow : Window
{
    /// <summary>
    /// Stays null unless an import succeeds.
    /// </summary>
    public Profile? Result { get; private set; }
    public ImportWindow()
    {
        InitializeComponent();
        ImportLogo.Source = BrandAssets.Logo;
        Icon = BrandAssets.Mark;
    }
    void PasteClick(object sender, RoutedEventArgs e)
    {
        // The clipboard can be held open by another process. That case surfaces as
        // ExternalException and is reported instead of crashing.
        try { if (Clipboard.ContainsText()) KeyInput.Password = Clipboard.GetText().Trim(); }
        catch (System.Runtime.InteropServices.ExternalException) { MessageBox.Show(this, "Буфер обмена занят. Попробуйте ещё раз."); }
    }
    void ImportClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // An ArgumentException from parsing the key or checking the name is shown to the user,
            // and the dialog stays open.
            var parsed = VlessLink.Parse(KeyInput.Password);
            var name = NameInput.Text.Trim();
            if (name.Any(char.IsControl)) throw new System.ArgumentException("Название содержит недопустимые символы.");
            Result = new Profile
            {
                Link = KeyInput.Password.Trim(),
                Name = name.Length == 0 ? parsed.Name[..System.Math.Min(80, parsed.Name.Length)] : name,
            };
            // The key is cleared from the password box before DialogResult closes the dialog.
            KeyInput.Clear();
            DialogResult = true;
        }
        catch (System.ArgumentException error) { MessageBox.Show(this, error.Message, "Проверьте ключ"); }
    }
}
