namespace CALCAPI
{
    /// <summary>
    /// Parameter holding the current sensor type and the index of the request timer of the sensor.
    /// </summary>
    public class SensorTimerState
    {
        /// <summary>
        /// The sensor type of the request timer.
        /// </summary>
        public SensorType st;

        /// <summary>
        /// The index of the sensor timer.
        /// </summary>
        public int timerIndex;
    }
}
