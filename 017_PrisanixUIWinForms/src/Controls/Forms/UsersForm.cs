namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// Admin screen opened from the ribbon. Its content belongs to the next issue; for now it is
    /// an empty window.
    /// </summary>
    public class UsersForm : BaseForm
    {
        public KAppContext AppContext { get; set; }
    }
}
