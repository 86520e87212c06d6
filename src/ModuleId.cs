namespace ClientSetup.WPF
{
    /// <summary>
    /// Values are implicit from 0 in declaration order, so inserting or reordering renumbers every
    /// later member.
    /// </summary>
    public enum ModuleId
    {
        /// <summary>
        /// Value 0, so an unassigned ModuleId reads as Download.
        /// </summary>
        Download,
        Prepare,
        Finalize,
        CommonOCR,
        Desktop,
        Update,
        Prereq_WI_200364,
        Prereq_WI_200332,
        Prereq_WI_XP32,
        Prereq_VCRedist11_x86,
        Prereq_VCRedist11_x64,
        Prereq_VCRedist10_x64,
        Prereq_VCRedist10_x86,
        Language_Desktop,
        Language_Upload,
        Language_WEC32,
        Language_WEC64,
        NetFx40Redist,
        C2Outlook,
        EditSend,
        Scanner,
        Printer,
        Import,
        SmartConnect,
        WEC32,
        WEC64,
        UploadService,
        C2Toshiba,
        AdminTool,
        WorkflowDesigner
    }
}
