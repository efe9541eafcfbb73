namespace VALRITO.Models.Generic.AutoFields.Types
{
    /// <summary>
    /// The kind of input a SchemaInput draws. The agents name the same kind in several ways, so
    /// each spelling is an alias of one of six kinds; SchemaInput writes the kind as the form's
    /// input type ("text", "number", "checkbox", "password", "textarea", "hidden").
    /// </summary>
    public enum FieldType
    {
        Text,
        Number,
        Checkbox,
        Password,
        TextArea,
        Hidden,

        String = Text,
        text = Text,
        TEXTBOX = Text,
        OnlyText = Text,

        Int = Number,
        number = Number,
        Numeric = Number,
        Numberic = Number,
        NumberInteger = Number,

        Bool = Checkbox,
        Boolean = Checkbox,

        password = Password,

        Textarea = TextArea,
        MultiLine = TextArea
    }
}
