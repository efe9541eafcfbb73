/*
 * Holds one CPU reading as a float, and the class is internal to the assembly.
 */
namespace CYNOVIK.MonitorAgent.Mule.Models
{
    class PerformanceData
    {
        private float _CPU;

        public float CPU { get => _CPU; set => _CPU = value; }

    }
}
