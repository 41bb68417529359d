/*
 * Enums for candidate tiers and award ranking, with explicit values on grade and scope so that
 * comparing numbers ranks awards.
 */
namespace Lanvetec.Core.Models;

// ---------- Candidates ----------

public enum CandidateTier
{
    High,
    Medium,
    Low,
    Eligible,
    Excluded
}

// ---------- Awards ----------

public enum AwardGrade
{
    /// <summary>
    /// A larger value is a higher grade: SpecialPrize 100 outranks ThirdPrize 70, and
    /// default(AwardGrade) is Unknown (0).
    /// </summary>
    SpecialPrize = 100,
    FirstPrize = 90,
    SecondPrize = 80,
    ThirdPrize = 70,
    Gold = 60,
    Silver = 50,
    Bronze = 40,
    Excellence = 30,
    HonoraryTitle = 20,
    Other = 10,
    Unknown = 0
}

public enum AwardScope
{
    International = 100,
    National = 90,
    Provincial = 80,
    PrefectureCity = 70,
    CountyDistrict = 60,
    University = 50,
    CollegeDepartment = 40,
    School = 30,
    Class = 20,
    Other = 10,
    Unknown = 0
}
