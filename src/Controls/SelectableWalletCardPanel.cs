namespace LPGuardians.Controls;

/// <summary>
/// A Button subclass so it takes focus and answers Enter or Space like a push button.
/// </summary>
public sealed class SelectableWalletCardPanel : Button
{
    public SelectableWalletCardPanel()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.UserMouse, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleDescription = "Carte Wallet disponible en lecture seule. Appuyez sur Entrée ou Espace pour ouvrir les réglages de l'adresse publique.";
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // Enter and Space are claimed as input keys so OnKeyDown sees them; Tab still moves the focus.
        return key is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    }

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        // The tab stop and accessible role are set again once the handle exists, in case they were
        // changed after construction.
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.Style |= 0x10000;
            return parameters;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter raises Click once (Space does on key-up, in the base button); the key press is
        // suppressed so it does not reach other handlers.
        if (e.KeyCode is Keys.Enter)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The focus rectangle is drawn inset by 3 px and only when focused and larger than 4 px on
        // each side.
        if (!Focused || ClientRectangle.Width <= 4 || ClientRectangle.Height <= 4)
        {
            return;
        }

        var bounds = Rectangle.Inflate(ClientRectangle, -3, -3);
        ControlPaint.DrawFocusRectangle(e.Graphics, bounds, ForeColor, BackColor);
    }
}
