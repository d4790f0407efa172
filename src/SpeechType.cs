/*
 * Lists the categories of lines Gruffy can speak, from greetings and idle chatter to jokes,
 * danger, rescue and gnome events, each with a fixed explicit integer value.
 */
namespace GruffyAICompanion
{
    internal enum SpeechType
    {
        Greeting = 0,
        Goodbye = 1,
        Idle = 2,
        Haunted = 3,
        ItemSpotted = 4,
        PickUp = 5,
        CarryingFragile = 6,
        CartDrop = 7,
        Monster = 8,
        TeammateDanger = 9,
        Extraction = 10,
        LowHealth = 11,
        MissionComplete = 12,
        Rescue = 13,
        Revived = 14,
        Death = 15,
        DadJoke = 16,
        DarkJoke = 17,
        DirtyJoke = 18,
        TrashTalk = 19,
        PlayerRevived = 20,
        GnomeHunt = 21,
        GnomeKill = 22,
    }
}
