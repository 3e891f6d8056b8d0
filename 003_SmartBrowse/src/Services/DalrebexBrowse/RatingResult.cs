/*
 * Result of RateFamilyAsync: the average stars and the rating count.
 */
namespace SmartBrowse.Services.DalrebexBrowse;

public struct RatingResult
{
    public double Average;
    public int Count;
}
