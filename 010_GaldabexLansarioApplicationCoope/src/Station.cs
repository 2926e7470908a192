using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;
using Galdabex.Lansario.Framework.Common;
using Galdabex.Lansario.Framework.ResourcesLoading;
using Galdabex.Lansario.Framework.Distributor;
using Galdabex.Lansario.Framework.Validator;
using System.Collections.ObjectModel;

namespace Galdabex.Lansario.Application.Cooperate.BusinessObjects
{
    /// <summary>
    /// Base of all station kinds. It holds the logical and numeric informations of a station and
    /// keeps a two-way link with each of them through AddStations and RemoveStations. It also
    /// provides the search for the first free number in station.
    /// </summary>
    [Serializable]
    [HasSelfValidation]
    public abstract class Station
    {
        #region Fields

        public const int MAXNETWORKUSER = 201;
        /// <summary>
        /// The m_ id.
        /// </summary>
        private int m_Id = -2;
        /// <summary>
        /// The m_ number in concentrator.
        /// </summary>
        private int m_NumberInNetwork;

        /// <summary>
        /// The m_ Type.
        /// </summary>
        private string m_Type;

        private const string DEFAULTSTATIONLABEL = "STCBusinessObjects_DefaultStationLabel";

        #region Fields of extendedStation

        /// <summary>
        /// The m_ site number.
        /// </summary>
        private int m_SiteNumber;
        /// <summary>
        /// The m_Label
        /// </summary>
        private string m_Label = String.Empty;
        /// <summary>
        /// The m_SerialNumber
        /// </summary>
        private UInt64 m_SerialNumber;
        /// <summary>
        /// The m_ReadConfiguration
        /// </summary>
        private bool m_ReadConfiguration = false;
        /// <summary>
        /// The m_NoHistory
        /// </summary>
        private bool m_NoHistory = false;

        /// <summary>
        /// The m_EquipmentType
        /// </summary>
        private string m_EquipmentType;
        /// <summary>
        /// Station adress
        /// </summary>
        private string m_Adress;
        /// <summary>
        /// The m_ nb history to read
        /// </summary>
        private int m_NbHistoryToRead;



        /// <summary>
        /// The rologicalInformations
        /// </summary>
        private Collection<LogicalInformation> m_RologicalInformations;
        /// <summary>
        /// The ronumericInformations
        /// </summary>
        private Collection<NumericInformation> m_RonumericInformations;

        #endregion Fields of extendedStation

        /// <summary>
        /// The m_ logical informations.
        /// </summary>
        private List<LogicalInformation> m_LogicalInformations
            = new List<LogicalInformation>();
        /// <summary>
        /// The m_ numeric informations.
        /// </summary>
        private List<NumericInformation> m_NumericInformations
            = new List<NumericInformation>();

        #endregion

        #region Constructors
        /// <summary>
        /// Constructor by default.
        /// </summary>
        public Station()
        {
            // Records the full name of the concrete subclass, since Station itself is abstract.
            // Subclasses may overwrite it through the protected setter.
            Type = GetType().FullName;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Runs the same search starting at 1, so numbers in station start at 1.
        /// </summary>
        public static int GetFirstAvailableNumberInStation<T>(IEnumerable<T> collection) 
            where T : IStationElement
        {
            return GetFirstAvailableNumberInStation(collection, 1);
        }

        /// <summary>
        /// Get the first available number in station for a Logical/Numeric information.
        /// </summary>
        /// <typeparam name="T">The type of the value to be search.</typeparam>
        /// <param name="collection">The collection.</param>
        /// <param name="firstAvailableNumber">The first available number.</param>
        /// <returns>The first available number.</returns>
        public static int GetFirstAvailableNumberInStation<T>(IEnumerable<T> collection, int firstAvailableNumber) 
            where T : IStationElement
        {
            // Elements numbered below the start are ignored. The query stays deferred and is
            // enumerated again by each Count call below.
            collection = collection.Where(x => x.NumberInStation >= firstAvailableNumber);
            // Walks the numbers in ascending order, each element together with the one after it.
            // With start 1: {} gives 1, {1} gives 2, {2, 3} gives 1, {1, 2, 4} gives 3, {1, 2, 3}
            // gives 4, and the duplicates in {1, 1, 2} give 3.
            IEnumerator<T> ie = collection.OrderBy(x => x.NumberInStation).GetEnumerator();
            int result = firstAvailableNumber;

            T element;
            bool hasCurrent = ie.MoveNext();
            bool hasNext = false;
            while (hasCurrent)
            {
                element = ie.Current;
                hasCurrent = ie.MoveNext();
                if (hasCurrent)
                {
                    T next = ie.Current;
                    // Checked on the first pair only: if the smallest number is above the start,
                    // the start itself is free and is returned.
                    if (!(hasNext) && (element.NumberInStation > firstAvailableNumber))
                    {
                        result = firstAvailableNumber;
                        if (collection.Count(x => x.NumberInStation == result) == 0)
                        {
                            break;
                        }
                    }
                    // A difference above 1 between neighbours means element + 1 is unused. For
                    // example, 2 and 5 give 3.
                    if ((next.NumberInStation - element.NumberInStation) > 1)
                    {
                        result = element.NumberInStation + 1;
                        if (collection.Count(x => x.NumberInStation == result) == 0)
                        {
                            break;
                        }
                    }
                    hasNext = true;
                }
                else if (hasNext)
                {
                    // This is the last element and no gap was found, so the answer is one past the
                    // highest number.
                    if (result == firstAvailableNumber)
                    {
                        if (element.NumberInStation >= firstAvailableNumber)
                        {
                            result = element.NumberInStation + 1;
                        }
                        else
                        {
                            result = firstAvailableNumber;
                        }
                    }
                }
                else
                {
                    // With a single element, the result is the start if that element is above it,
                    // otherwise the number after it.
                    if (result == firstAvailableNumber)
                    {
                        if (element.NumberInStation > firstAvailableNumber)
                        {
                            result = firstAvailableNumber;
                        }
                        else
                        {
                            result = element.NumberInStation + 1;
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        #region Properties

        #region LogicalInformations
        /// <summary>
        /// Gets the LogicalInformations.
        /// </summary>
        /// <value>The LogicalInformations.</value>
        public Collection<LogicalInformation> LogicalInformations
        {
            // The Collection wraps the live list rather than copying it, and it is built once.
            // Changes made through it reach the list but do not call AddStations or
            // RemoveStations.
            get
            {
                if (m_RologicalInformations == null)
                {
                    m_RologicalInformations = new Collection<LogicalInformation>(m_LogicalInformations);
                }
                return m_RologicalInformations;
            }
        }

        /// <summary>
        /// Adds the new LogicalInformation.
        /// </summary>
        /// <param name="newLogicalInformation">The new LogicalInformation.</param>
        public void AddLogicalInformations(LogicalInformation newLogicalInformation)
        {
            if (newLogicalInformation == null)
            {
                return;
            }
            // Duplicates are skipped. If AddStations calls back into this method, this check ends
            // the recursion.
            if (!m_LogicalInformations.Contains(newLogicalInformation))
            {
                m_LogicalInformations.Add(newLogicalInformation);
                // Keeps the link two-way: the information is told about this station only after it
                // is in the list.
                newLogicalInformation.AddStations(this);
            }
        }

        /// <summary>
        /// Removes the LogicalInformation.
        /// </summary>
        /// <param name="oldLogicalInformation">The old LogicalInformation.</param>
        public void RemoveLogicalInformations(LogicalInformation oldLogicalInformation)
        {
            if (oldLogicalInformation == null)
            {
                return;
            }
            // The item leaves the list before RemoveStations runs, so a call back into this method
            // finds nothing to remove.
            if ((m_LogicalInformations != null) && m_LogicalInformations.Contains(oldLogicalInformation))
            {
                m_LogicalInformations.Remove(oldLogicalInformation);
                oldLogicalInformation.RemoveStations(this);

            }
        }

        /// <summary>
        /// Removes all LogicalInformations.
        /// </summary>
        public void RemoveAllLogicalInformations()
        {
            if (m_LogicalInformations != null)
            {
                // The items are copied and the list is cleared before any information is told.
                // RemoveStations therefore never runs while the list is being enumerated, and a
                // call back into RemoveLogicalInformations finds the item already gone.
                System.Collections.ArrayList localCollection = new System.Collections.ArrayList();
                foreach (LogicalInformation item in m_LogicalInformations)
                {
                    localCollection.Add(item);
                }
                m_LogicalInformations.Clear();
                foreach (LogicalInformation item in localCollection)
                {
                    item.RemoveStations(this);
                }
            }
        }

        #endregion LogicalInformations



        #region NumericInformations

        /// <summary>
        /// Gets the NumericInformations.
        /// </summary>
        /// <value>The NumericInformations.</value>
        public Collection<NumericInformation> NumericInformations
        {
            get
            {
                if (m_RonumericInformations == null)
                {
                    m_RonumericInformations = new Collection<NumericInformation>(m_NumericInformations);
                }
                return m_RonumericInformations;
            }
        }

        /// <summary>
        /// Adds the new NumericInformations.
        /// </summary>
        /// <param name="newNumericInformation">The new NumericInformations.</param>
        public void AddNumericInformations(NumericInformation newNumericInformation)
        {
            if (newNumericInformation == null)
            {
                return;
            }
            // Same duplicate rule as for logical informations.
            if (!m_NumericInformations.Contains(newNumericInformation))
            {
                m_NumericInformations.Add(newNumericInformation);
                newNumericInformation.AddStations(this);
            }
        }

        /// <summary>
        /// Removes the NumericInformations.
        /// </summary>
        /// <param name="oldNumericInformation">The old NumericInformations.</param>
        public void RemoveNumericInformations(NumericInformation oldNumericInformation)
        {
            if (oldNumericInformation == null)
            {
                return;
            }
            if ((m_NumericInformations != null) && m_NumericInformations.Contains(oldNumericInformation))
            {
                m_NumericInformations.Remove(oldNumericInformation);
                oldNumericInformation.RemoveStations(this);

            }
        }

        /// <summary>
        /// Removes all NumericInformations.
        /// </summary>
        public void RemoveAllNumericInformations()
        {
            if (m_NumericInformations != null)
            {
                // Same order as for logical informations: copy, clear, then call RemoveStations on
                // each copied item.
                System.Collections.ArrayList localCollection = new System.Collections.ArrayList();
                foreach (NumericInformation item in m_NumericInformations)
                {
                    localCollection.Add(item);
                }
                m_NumericInformations.Clear();
                foreach (NumericInformation item in localCollection)
                {
                    item.RemoveStations(this);
                }
            }
        }

        #endregion NumericInformations

        #region Type of BusinessObject
        /// <summary>
        /// Gets or sets the Type.
        /// </summary>
        /// <value>The Type.</value>
        public string Type
        {
            get { return m_Type; }
            protected set { m_Type = value; }
        }
        #endregion Type of BusinessObject

        /// <summary>
        /// Gets or sets the unique identifier.
        /// </summary>
        /// <value>The unique identifier.</value>
        public int Id
        {
            // Starts at -2. Unlike the Id of the other business objects here, this one can be set.
            get { return m_Id; }
            set { m_Id = value; }
        }

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        /// <value>The label.</value>
        public string Label
        {
            get { return m_Label; }
            set { m_Label = value; }
        }

        /// <summary>
        /// Gets or sets the number in concentrator.
        /// </summary>
        /// <value>The number in concentrator.</value>
        public int NumberInNetwork
        {

            get { return m_NumberInNetwork; }
            set { m_NumberInNetwork = value; }
        }

        /// <summary>
        /// Gets or sets the SiteNumber.
        /// </summary>
        /// <value>The SiteNumber.</value>
        public int SiteNumber
        {

            get { return m_SiteNumber; }
            set
            {
                m_SiteNumber = value;

                // Only an empty label is replaced; a null or already set label is kept. The
                // default is the resource text for DEFAULTSTATIONLABEL followed by
                // NumberInNetwork, not by the site number. With resource text "Station " and
                // NumberInNetwork 3, the label is "Station 3". Set NumberInNetwork first, or the
                // label ends in 0.
                if (Label == String.Empty)
                {
                    // The resources loader is fetched from the service distributor on each such
                    // call. It must be available before SiteNumber is set on a station whose label
                    // is empty.
                    IResourcesLoader resourcesLoaderservice = Singleton<ServiceDistributor<IResourcesLoader>>.Instance.GetService();
                    Label = string.Format("{0}{1}", resourcesLoaderservice.Get(DEFAULTSTATIONLABEL), m_NumberInNetwork);
                }
                
            }
        }

        /// <summary>
        /// Gets the SerialNumber of this instance.
        /// </summary> 
        /// <value>this instance SerialNumber.</value>
        [CLSCompliant(false)]
        public UInt64 SerialNumber
        {

            // UInt64 is not CLS-compliant, hence the CLSCompliant(false) attribute on this
            // property.
            get { return m_SerialNumber; }
            set { m_SerialNumber = value; }
        }

        public bool ReadConfiguration
        {

            get { return m_ReadConfiguration; }
            set { m_ReadConfiguration = value; }
        }

        public bool NoHistory
        {

            get { return m_NoHistory; }
            set { m_NoHistory = value; }
        }

        /// <summary>
        /// Gets or sets the type of the equipment.
        /// </summary>
        /// <value>The type of the equipment.</value>
        public string EquipmentType
        {

            get { return m_EquipmentType; }
            set { m_EquipmentType = value; }
        }

        /// <summary>
        /// Gets or sets the station's adress.
        /// </summary>
        /// <value>The station's adress.</value>
        public string Adress
        {

            get { return m_Adress; }
            set { m_Adress = value; }
        }

        public int NbHistoryToRead
        {

            get { return m_NbHistoryToRead; }
            set { m_NbHistoryToRead = value; }
        }

        #endregion
    }
}
