/*
 * Modal confirmation window whose static Show opens it over an owner and reports whether OK was
 * pressed; Confirmed is set only in BtnOk_Click, so Cancel or closing the window returns false.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace ObneTec.Client;

public partial class ConfirmDialog : Window
{
    public bool Confirmed { get; private set; }

    public ConfirmDialog(string title, string message, string okText = "确定")
    {
        InitializeComponent();
        TxtTitle.Text = title;
        TxtMessage.Text = message;
        BtnOk.Content = okText;
    }

    public static bool Show(Window? owner, string title, string message, string okText = "确定")
    {
        var dialog = new ConfirmDialog(title, message, okText) { Owner = owner };
        dialog.ShowDialog();
        return dialog.Confirmed;
    }

    void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        // Setting DialogResult closes the modal window and ends ShowDialog.
        DialogResult = true;
    }

    void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
