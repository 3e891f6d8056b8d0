/*
 * Result of FollowManufacturerAsync: the follow flag and the follower count.
 */
namespace SmartBrowse.Services.DalrebexBrowse;

public struct FollowResult
{
    public bool Following;
    public int FollowerCount;
}
