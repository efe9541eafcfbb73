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
        MermaidDiagram
    }
}
