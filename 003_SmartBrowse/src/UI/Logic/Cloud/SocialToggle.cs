namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>State of a like / save / helpful toggle: whether it is on and the count shown beside it.</summary>
public readonly record struct ToggleSnapshot(bool On, int Count);

/// <summary>The optimistic flip applied before the server answers.</summary>
public static class SocialToggle
{
    /// <summary>Turns the toggle over and moves the count by one; the count never goes below zero.</summary>
    public static ToggleSnapshot Flip(ToggleSnapshot before)
    {
        bool on = !before.On;
        int count = on ? before.Count + 1 : before.Count - 1;
        return new ToggleSnapshot(on, count < 0 ? 0 : count);
    }
}
