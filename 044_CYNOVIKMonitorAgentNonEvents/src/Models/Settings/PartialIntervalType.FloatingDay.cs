/*
 * Declares PartialIntervalType with a FloatingDay member that is hidden and not editable in the
 * editor and uses the DaysOfWeekMultiSelect template.
 */
using VALRITO.Models.Generic.AutoFields.Editor.Attributes;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
    public enum PartialIntervalType
	{
		Default,
		Floating,
        [AutoFieldsEditor(FieldType = FieldType.InputText, Template = "DaysOfWeekMultiSelect", IsEditable = false, IsVisible = false)]
        FloatingDay
    }
}
