using System;
using System.Collections.Generic;

namespace LanveRix.Host.ZoneModule
{
    /// <summary>
    /// информация о водителе
    /// </summary>
    public class ZoneDriver
    {
        /// <summary>
        /// имя водителя
        /// </summary>
        public string DriverName; //информация о водителе

        /// <summary>
        /// признак того, что водитель взят в смену
        /// </summary>
        public bool Acquired; //признак того, что водитель взят в смену

        /// <summary>
        /// дата\время, с которыми водитель взят в смену
        /// </summary>
        public DateTime AcquiredAt; //дата\время, с которыми водитель взят в смену

        /// <summary>
        /// дата\время, с которыми водитель сдал смену
        /// </summary>
        public DateTime ReleasedAt; //дата\время, с которыми водитель сдал смену

        /// <summary>
        /// признак того, что таймаут начался
        /// </summary>
        public bool TimeoutStarted; //признак того, что таймаут начался

        /// <summary>
        /// дата\время, с которыми водитель заехал в зону
        /// </summary>
        public DateTime InZoneAt;

        /// <summary>
        /// признак того, что водитель выехал из зоны
        /// </summary>
        public bool Outside; //признак того, что водитель выехал из зоны

        /// <summary>
        /// Список зон и состояния текущего аппарата относительно них
        /// </summary>
        public Dictionary<int, ZoneManager.State> Zones; //информация о зонах и состоянии водителя относительно этих зон

        /// <summary>
        /// Текущая позиция
        /// </summary>
        public ZoneManager.GPS Position;

        /// <summary>
        /// Стартовая позиция
        /// </summary>
        public ZoneManager.GPS StartingPosition;

        /// <summary>
        /// Финальная точка маршрута
        /// </summary>
        public ZoneManager.GPS DestinationPosition;

        /// <summary>
        /// признак того, что зафиксировано движение на Начало движения
        /// </summary>
        public bool DetectedMovementStart; //признак того, что зафиксировано движение на Начало движения

        /// <summary>
        /// признак того, что зафиксировано движение на Конец движения
        /// </summary>
        public bool DetectedMovementEnd; //признак того, что зафиксировано движение на Конец движения

        /// <summary>
        /// конструктор по-умолчанию
        /// </summary>
        public ZoneDriver()
        {
            // DateTime.MinValue is the starting value for times not yet recorded.
            AcquiredAt = DateTime.MinValue;
            Acquired = false;
            ReleasedAt = DateTime.MinValue;
            TimeoutStarted = false;
            Outside = false;
            InZoneAt = DateTime.MinValue;
            // Zones starts empty and is never null after construction.
            Zones = new Dictionary<int,ZoneManager.State>();
            // The positions start as null, so readers must check them before use.
            Position = null;
            StartingPosition = null;
            DestinationPosition = null;
            DetectedMovementEnd = false;
            // Both movement flags start false.
            DetectedMovementStart = false;
        }

        /// <summary>
        /// конструктор для установки имени водителя
        /// </summary>
        /// <param name="AName">имя водителя</param>
        public ZoneDriver(string AName)
            : this()
        {
            // Only this constructor sets DriverName; the default constructor leaves it null.
            DriverName = AName;
        }
    }
}
