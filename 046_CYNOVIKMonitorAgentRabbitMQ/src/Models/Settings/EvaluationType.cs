/*
 * Choice passed to SaveRabbitMQ as evaluationType; None, value 0, is the default.
 */
namespace CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings
{
    public enum EvaluationType
    {
        None,
        Fixed,
        Percent,
        ComesFirst
    }
}
