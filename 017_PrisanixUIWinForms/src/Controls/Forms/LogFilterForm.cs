namespace Prisanix.UI.WinForms.Controls.Forms
{
    /// <summary>
    /// The event log, optionally of one object (code and table name). Its content belongs to the
    /// next issue; for now it is an empty window.
    /// </summary>
    public class LogFilterForm : BaseForm
    {
        public LogFilterForm(string code, string objectTableName)
        {
            Code = code;
            ObjectTableName = objectTableName;
        }

        public string Code { get; }

        public string ObjectTableName { get; }

        public KAppContext AppContext { get; set; }
    }
}
