using System.Windows;
using System.Windows.Controls;

namespace Dordevex.App;

// Control de "ver contraseña": alterna entre el PasswordBox y un campo de texto oculto y copia el
// texto entre ambos. El PasswordBox no muestra su contenido, así que el campo de texto es el que
// se ve en claro.
internal sealed class RevealBox
{
    private readonly PasswordBox _pass;
    private readonly TextBox _text;
    private readonly Button _btn;
    private bool _visible;

    public RevealBox(PasswordBox pass, TextBox text, Button btn)
    {
        _pass = pass;
        _text = text;
        _btn = btn;
        _btn.Content = "👁";
        _btn.ToolTip = "Ver la contraseña";
        _btn.Click += (_, _) => Alternar();
    }

    /// <summary>El texto tal como lo ha escrito el usuario, sea visible u oculto.</summary>
    public string Value => _visible ? _text.Text : _pass.Password;

    /// <summary>Vacía los dos campos (no toca el estado visible).</summary>
    public void Clear()
    {
        // Both fields are emptied because the hidden one may still hold an older copy.
        _pass.Clear();
        _text.Clear();
    }

    /// <summary>Devuelve el foco al campo que está a la vista.</summary>
    public void Focus()
    {
        if (_visible) _text.Focus();
        else _pass.Focus();
    }

    private void Alternar()
    {
        _visible = !_visible;
        if (_visible)
        {
            // Copy the text before swapping fields so what was typed carries over; only the
            // visible field is kept current, and Value reads from that one.
            _text.Text = _pass.Password;
            _pass.Visibility = Visibility.Collapsed;
            _text.Visibility = Visibility.Visible;
            _btn.Content = "🙈";
            _btn.ToolTip = "Ocultar la contraseña";
            _text.Focus();
            // Focus alone may leave the caret at the start; moving it to the end lets typing
            // continue after the revealed text.
            _text.CaretIndex = _text.Text.Length;
        }
        else
        {
            // Copy back before hiding the text box, or the password box would keep the value from
            // before the reveal.
            _pass.Password = _text.Text;
            _text.Visibility = Visibility.Collapsed;
            _pass.Visibility = Visibility.Visible;
            _btn.Content = "👁";
            _btn.ToolTip = "Ver la contraseña";
            _pass.Focus();
        }
    }
}
