namespace WeighbridgeModule.Model.TrafficLight
{
    public enum TrafficLightStatus
    {
        /// <summary>
        /// Neither red nor green (both lamps off or both on, or not read yet).
        /// </summary>
        Unknown = 0,
        Red,
        Green
    }
}
