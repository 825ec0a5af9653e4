/*
 * Two speedtrap feedback enums: where feedback was given (Alert or Map) and what kind it is,
 * numbered from zero.
 */
namespace BraveRia.SpeedtrapAlert.Dto
{
    public enum SpeedtrapFeedbackMethod
    {
        Alert = 0,
        Map = 1
    }

    public enum SpeedtrapFeedbackType
    {
        Confirmed = 0,
        NotHere = 1,
        WrongLimit = 2,
        OtherProblem = 3,
        OppositeWay = 4,
        BadLocation = 5
    }
}
