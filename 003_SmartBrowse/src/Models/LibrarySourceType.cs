namespace SmartBrowse.Models;

/// <summary>Where a library folder lives: a local drive or a network (UNC) share.</summary>
public enum LibrarySourceType
{
    Local,
    Network
}
