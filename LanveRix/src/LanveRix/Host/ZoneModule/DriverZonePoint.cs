using System;

namespace LanveRix.Host.ZoneModule
{
    /// <summary>
    /// координаты точек географических зон устройств мобильного-учета
    /// </summary>
    public class DriverZonePoint
    {
        /// <summary>
        /// идентификатор координаты
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// идентификатор географической зоны устройств мобильного-учета,к которой относится координата
        /// </summary>
        public int ZoneId { get; set; }

        /// <summary>
        /// широта координаты
        /// </summary>
        public double Latitude { get; set; }

        /// <summary>
        /// долгота координаты
        /// </summary>
        public double Longitude { get; set; }

        /// <summary>
        /// позиция координаты для сохранения порядка координат
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// конструктор по-умолчанию
        /// </summary>
        public DriverZonePoint()
        {
            // Position is not assigned here and stays 0.
            ID = 0;
            ZoneId = 0;
            Latitude = 0.0;
            Longitude = 0.0;
        }

        /// <summary>
        /// создать экземпляр класса координаты географической зоны устройств мобильного-учета
        /// </summary>
        /// <param name="AId">идентификатор координаты</param>
        public DriverZonePoint(int AId)
            : this()
        {
            // Each constructor chains to the one with fewer arguments, so fields it does not take
            // keep the defaults from the parameterless constructor.
            ID = AId;
        }

        /// <summary>
        /// создать экземпляр класса координаты географической зоны устройств мобильного-учета
        /// </summary>
        /// <param name="AId">идентификатор координаты</param>
        /// <param name="AZoneId">идентификатор зоны, к которой относится координата</param>
        public DriverZonePoint(int AId, int AZoneId)
            : this(AId)
        {
            ZoneId = AZoneId;
        }

        /// <summary>
        /// создать экземпляр класса координаты географической зоны устройств мобильного-учета
        /// </summary>
        /// <param name="AId">идентификатор координаты</param>
        /// <param name="AZoneId">идентификатор зоны, к которой относится координата</param>
        /// <param name="ALatitude">широта координаты</param>
        /// <param name="ALongitude">долгота координаты</param>
        public DriverZonePoint(int AId, int AZoneId, double ALatitude, double ALongitude)
            : this(AId, AZoneId)
        {
            Latitude = ALatitude;
            Longitude = ALongitude;
        }

        /// <summary>
        /// создать экземпляр класса координаты географической зоны устройств мобильного-учета
        /// </summary>
        /// <param name="AId">идентификатор координаты</param>
        /// <param name="AZoneId">идентификатор зоны, к которой относится координата</param>
        /// <param name="ALatitude">широта координаты</param>
        /// <param name="ALongitude">долгота координаты</param>
        /// <param name="APosition">позиция координаты для сохранения порядка координат</param>
        public DriverZonePoint(int AId, int AZoneId, double ALatitude, double ALongitude, int APosition)
            : this(AId, AZoneId, ALatitude, ALongitude)
        {
            Position = APosition;
        }

        #region Statics

        /// <summary>
        /// расширили оператор сравнения
        /// </summary>
        public static bool operator ==(DriverZonePoint s1, DriverZonePoint s2)
        {
            // Two nulls are equal; a null and a non-null are not.
            if (((object)s1 != null) && ((object)s2 == null))
                return false;

            if (((object)s1 == null) && ((object)s2 == null))
                return true;

            if ((object)s1 == null)
                return false;

            // Coordinates are compared with exact double equality and no tolerance. For example,
            // 55.75 and 55.7500001 make the points unequal.
            return ((s1.ID == s2.ID) &&
                    (s1.ZoneId == s2.ZoneId) &&
                    (s1.Latitude == s2.Latitude) &&
                    (s1.Longitude == s2.Longitude) &&
                    (s1.Position == s2.Position)
                   );
        }

        /// <summary>
        /// расширили оператор сравнения
        /// </summary>

        public static bool operator !=(DriverZonePoint s1, DriverZonePoint s2)
        {
            // Defined through ==, so the null rules are the same.
            return (!(s1 == s2));
        }

        /// <summary>
        /// расширили метод сравнивания
        /// </summary>

        public override bool Equals(object obj)
        {
            if (!(obj is DriverZonePoint))
                return false;

            return this == (DriverZonePoint)obj;
        }

        /// <summary>
        /// Equal points share an ID, so the ID serves as their hash.
        /// </summary>
        public override int GetHashCode()
        {
            return ID;
        }

        #endregion

        /// <summary>
        /// создаем копию 
        /// </summary>

        public DriverZonePoint Copy()
        {
            // All fields are value types, so the copy is fully independent of the original.
            return this.MemberwiseClone() as DriverZonePoint;
        }
    }
}
