using System;

namespace LanveRix.Host.ZoneModule
{
    /// <summary>
    /// класс географической зоны
    /// </summary>
    public class DriverZone
    {
        int FID;

        /// <summary>
        /// идентификатор географической зоны
        /// </summary>
        public int ID
        {
            get { return FID; }
            set { FID = value; }
        }

        /// <summary>
        /// количество точек географической зоны
        /// </summary>
        public int PointCount { get; set; }

        bool FSelected;
        public bool Selected
        {
            get { return FSelected; }
            set { FSelected = value; }
        } 

        string FName;
        public string Name
        {
            get { return FName; }
            set { FName = value; }
        }

        /// <summary>
        /// конструктор по-умолчанию
        /// </summary>
        public DriverZone()
        {
            FID = 0;
            FSelected = false;
            // The default name is empty rather than null, because == calls Name.Equals on the left
            // operand.
            FName = "";
            PointCount = 0;
        }

        /// <summary>
        /// создать экземпляр класса географической зоны
        /// </summary>
        /// <param name="AID">идентификатор географической зоны</param>
        /// <param name="ASelected">признак того, что географическая зона выбрана</param>
        /// <param name="AName">название географической зоны</param>
        public DriverZone(int AID, bool ASelected, string AName)
        {
            FID = AID;
            FSelected = ASelected;
            // AName must not be null if the zone is compared with ==, because s1.Name.Equals would
            // then throw.
            FName = AName;
            PointCount = 0;
        }

        /// <summary>
        /// создать экземпляр класса географической зоны
        /// </summary>
        /// <param name="AID">идентификатор географической зоны</param>
        /// <param name="ASelected">признак того, что географическая зона выбрана</param>
        /// <param name="AName">название географической зоны</param>
        /// <param name="APointCount">количество точек географической зоны</param>
        public DriverZone(int AID, bool ASelected, string AName, int APointCount)
            : this(AID, ASelected, AName)
        {
            // The chained constructor has already set PointCount to 0; it is overwritten here.
            PointCount = APointCount;
        }

        #region Statics

        /// <summary>
        /// расширили оператор сравнения
        /// </summary>
        public static bool operator ==(DriverZone s1, DriverZone s2)
        {
            // Two nulls are equal; a null and a non-null are not.
            if (((object)s1 != null) && ((object)s2 == null))
                return false;

            if (((object)s1 == null) && ((object)s2 == null))
                return true;

            if ((object)s1 == null)
                return false;

            // All four fields must match, Selected included, and Name is compared
            // case-sensitively. Two zones with ID 5 that differ only in selection are not equal.
            return ((s1.ID == s2.ID) &&
                    (s1.Name.Equals(s2.Name)) &&
                    (s1.Selected == s2.Selected) &&
                    (s1.PointCount == s2.PointCount)
                   );
        }

        /// <summary>
        /// расширили оператор сравнения
        /// </summary>

        public static bool operator !=(DriverZone s1, DriverZone s2)
        {
            // Defined through ==, so the null rules are the same.
            return (!(s1 == s2));
        }

        /// <summary>
        /// расширили метод сравнивания
        /// </summary>

        public override bool Equals(object obj)
        {
            if (!(obj is DriverZone))
                return false;

            return this == (DriverZone)obj;
        }

        /// <summary>
        /// Equal zones share an ID, so the ID serves as their hash.
        /// </summary>
        public override int GetHashCode()
        {
            return ID;
        }

        #endregion

        /// <summary>
        /// создаем копию 
        /// </summary>

        public DriverZone Copy()
        {
            // Every field is a value type or a string, so the copy can change without affecting
            // the original.
            return this.MemberwiseClone() as DriverZone;
        }
    }
}
