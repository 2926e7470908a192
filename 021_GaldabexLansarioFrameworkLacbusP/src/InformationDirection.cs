/*
 * Gives an item's direction: Input 0, Output 1, Undef -1, with aliases for Input and Output.
 */
namespace Galdabex.Lansario.Framework.LacbusPcMessage
{
    public enum InformationDirection
    {
        Undef = -1,
        Input = 0,
        Output = 1
        ,
        // Noms employés par les appelants
        IN = Input, Backup = Input, MachineState = Input,
        ORDER = Output, Value = Output, UO = Output
    }
}
