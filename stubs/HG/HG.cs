// Stand-in for the game's helper library (HG), of which the plug-in calls nothing.
namespace HG
{
    public static class ArrayUtils { }
}
