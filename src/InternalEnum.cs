/*
 * Five separate enums use the same values, No as 0 and Yes as 1, so each flag converts straight to
 * its integer.
 */
namespace VeltaNex.Data.VeltaNexClient;

/// <summary>Yes/no flags of the column metadata.</summary>
internal enum IsNullable
{
    No  = 0,
    Yes = 1,
}

internal enum IsLong
{
    No  = 0,
    Yes = 1,
}

internal enum IsFixedLength
{
    No  = 0,
    Yes = 1,
}

internal enum IsAutoIncrementable
{
    No  = 0,
    Yes = 1,
}

internal enum IsFixedPrecisionScale
{
    No  = 0,
    Yes = 1,
}
