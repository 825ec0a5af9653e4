/*
 * Three alert levels, stored as the int values 0, 1 and 2.
 */
namespace BraveRia.SpeedtrapAlert;

public enum AlertLevel : int
{
    Zero = 0,
    Medium = 1,
    High = 2,
}
