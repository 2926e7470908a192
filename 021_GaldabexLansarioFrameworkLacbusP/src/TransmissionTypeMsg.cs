namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    /// <summary>
    /// Codes for the kind of transmitted value. Values 1 to 5 are the basic bucket types, 6 to 14
    /// are predefined balance variants, and 15 to 18 are SMS counter and flow kinds. Banalized at 0
    /// is what an unset field reads as. The numbers are codes, so renumbering changes what existing
    /// codes mean.
    /// </summary>
    public enum TransmissionTypeMsg
    {
        /// <summary>
        /// Not Defined
        /// </summary>
        Banalized = 0,

        /// <summary>
        /// TS Bucket Type
        /// </summary>
        TS = 1,

        /// <summary>
        /// TM Bucket Type
        /// </summary>
        TM = 2,

        /// <summary>
        /// TC Bucket Type
        /// </summary>
        TC = 3,

        /// <summary>
        /// TR Bucket Type
        /// </summary>
        TR = 4,

        /// <summary>
        /// TL Bucket Type
        /// </summary>
        TL = 5,

        /// <summary>
        /// BalancePredefinedTM (Average Value)
        /// </summary>
        BalanceTMAverageValue = 6,

        /// <summary>
        /// BalancePredefinedTM (Min Value)
        /// </summary>
        BalanceTMMinValue = 7,

        /// <summary>
        /// BalancePredefinedTM (MAX Value)
        /// </summary>
        BalanceTMMaxValue = 8,

        /// <summary>
        /// BalancePredefinedTL (1 Time Slice)
        /// </summary>
        BalanceTL = 9,

        /// <summary>
        /// BalancePredefinedTL (Slice 1)
        /// </summary>
        BalanceTLSlice1 = 10,
        
        /// <summary>
        /// BalancePredefinedTL (Slice 2)
        /// </summary>
        BalanceTLSlice2 = 11,

        /// <summary>
        /// BalancePredefinedTL (Slice 3)
        /// </summary>
        BalanceTLSlice3 = 12,

        /// <summary>
        /// BalancePredefinedtTS (State)
        /// </summary>
        BalanceTS = 13,

        /// <summary>
        /// BalancePredefinedTS (Duration On High Level)
        /// </summary>
        BalanceTSDurationOnHight = 14,

        /// <summary>
        /// SMS
        /// </summary>
        SMSIncrementalCounter = 15,

        /// <summary>
        /// SMS
        /// </summary>
        SMSFixCounteur = 16,

        /// <summary>
        /// SMS
        /// </summary>
        SMSIncrementalFlowCounter = 17,

        /// <summary>
        /// SMS
        /// </summary>
        SMSIncrementalFlow = 18,
    }
}
