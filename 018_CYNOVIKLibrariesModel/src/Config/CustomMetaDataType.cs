using System;

namespace CYNOVIK.Libraries.Model.Config
{
    public enum CustomMetaDataType
    {
        TextField,
        TextArea,
        Link,
        Select,
        MultiSelect,
        CheckBox,
        Table,
        Attachment,
        DateTime,
        Date,
        Markdown,
        MermaidDiagram,

        /// <summary>
        /// The storage kinds the data access works with. A file is an attachment, a value
        /// picked from the field's own table is a select. Static values belong to the meta data;
        /// a system table holds one default table layout that default table values are picked
        /// from.
        /// </summary>
        File = Attachment,
        CustomFile = Attachment,
        StaticTableValue = Select,
        StaticTableMultipleValue = MultiSelect,
        Static = MermaidDiagram + 1,
        SystemTable = MermaidDiagram + 2,
        DefaultTableValue = MermaidDiagram + 3,
        DefaultTableMultipleValue = MermaidDiagram + 4,

        /// <summary>
        /// The names the baseline converter uses: a plain text value, a select whose values carry
        /// a colour, and a table with a column layout.
        /// </summary>
        String = TextField,
        SelectColor = MermaidDiagram + 5,
        VALRITOTable = Table
    }
}
