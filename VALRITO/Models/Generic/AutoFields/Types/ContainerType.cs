namespace VALRITO.Models.Generic.AutoFields.Types
{
    /// <summary>
    /// How a SchemaContainers group shows its containers: as tabs, as accordion sections, or as
    /// plain field groups one under the other. The agents name the same kind in several ways, so
    /// each spelling is an alias of one of the three.
    /// </summary>
    public enum ContainerType
    {
        Tabs,
        Accordion,
        Fields,

        Tab = Tabs,
        TAB = Tabs,
        tabs = Tabs,
        tabset = Tabs,
        TAB_CONTAINER = Tabs,

        accordion = Accordion,
        Accordions = Accordion,
        Acordion = Accordion,
        Accordian = Accordion,
        ACCORDION = Accordion,
        ACCORDION_CONTAINER = Accordion,

        Simple = Fields,
        main = Fields
    }
}
