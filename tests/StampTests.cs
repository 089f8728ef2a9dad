/*
 * Checks psí1103r1's stamp functions against fixed stamps: sort keys, rejection, the length of a
 * day's last minute, the current stamp, addition and difference.
 */
using Hub;
using Xunit;

public class StampTests
{
    [Fact]
    public void Both_forms_give_one_sort_key_and_keys_sort_in_time_order()
    {
        Assert.Equal("20230105P0103007", psí1103r1.psí1103r1_sort_key("20230105010307PM"));
        Assert.Equal("20230105P0103007", psí1103r1.psí1103r1_sort_key("20230105P0103007"));
        Assert.Equal("20230105P1157120", psí1103r1.psí1103r1_sort_key("202301051157120PM"));
        // The four keys are listed in the intended order, so the assertion holds only if ordinal
        // sorting leaves them where they are.
        string[] keys = { psí1103r1.psí1103r1_sort_key("20221231115760PM"), psí1103r1.psí1103r1_sort_key("20230101000101AM"), psí1103r1.psí1103r1_sort_key("20230101115960AM"), psí1103r1.psí1103r1_sort_key("20230101000101PM") };
        Assert.Equal(keys, System.Linq.Enumerable.OrderBy(keys, k => k, System.StringComparer.Ordinal));
    }

    [Theory]
    [InlineData("20230230A0101001")]
    [InlineData("17521231A0001001")]
    [InlineData("20230101A0000001")]
    [InlineData("20230101P1158001")]
    [InlineData("202301010001059AM")]
    [InlineData("20230101P1157241")]
    public void Rejected(string stamp)
    {
        Assert.True(psí1103r1.psí1103r1_not_accepted(stamp));
    }

    [Fact]
    public void The_last_minute_has_240_241_or_242_seconds()
    {
        // psí1103r1_last_minute takes a day number from psí1103r1_julian_day_number, not a stamp.
        Assert.Equal(240, psí1103r1.psí1103r1_last_minute(psí1103r1.psí1103r1_julian_day_number(2023, 1, 1)));
        Assert.Equal(241, psí1103r1.psí1103r1_last_minute(psí1103r1.psí1103r1_julian_day_number(2023, 1, 4)));
        Assert.Equal(241, psí1103r1.psí1103r1_last_minute(psí1103r1.psí1103r1_julian_day_number(2015, 7, 1)));
        Assert.Equal(242, psí1103r1.psí1103r1_last_minute(psí1103r1.psí1103r1_julian_day_number(2017, 1, 1)));
        Assert.False(psí1103r1.psí1103r1_not_accepted("20170101P1157242"));
    }

    [Fact]
    public void Now_is_accepted()
    {
        // psí1103r1_now must produce a stamp that psí1103r1_not_accepted passes.
        Assert.False(psí1103r1.psí1103r1_not_accepted(psí1103r1.psí1103r1_now()));
    }

    [Fact]
    public void Add_carries_across_long_days_and_days_land_on_shorter_ones()
    {
        // Each expected result is in the 16-character form that psí1103r1_sort_key also gives.
        Assert.Equal("20170102A0001001", psí1103r1.psí1103r1_add("20170101P1157240", 3, "SEC"));
        Assert.Equal("20230105A0001060", psí1103r1.psí1103r1_add("20230104P1156001", 6, "MIN"));
        Assert.Equal("20170102A0001059", psí1103r1.psí1103r1_add("20170101P1102001", 1, "HRS"));
        Assert.Equal("20230106A0001001", psí1103r1.psí1103r1_add("20230104P1157241", 1, "DAYS"));
    }

    [Fact]
    public void Diff_counts_leap_seconds_and_refuses_rejected_stamps()
    {
        // The expected difference, 86402, is two more than 24 × 60 × 60.
        Assert.Equal(86402, psí1103r1.psí1103r1_diff("20170101A0001001", "20170102A0001001"));
        // A rejected first stamp makes the difference null rather than a number.
        Assert.Null(psí1103r1.psí1103r1_diff("20230230A0101001", "20170102A0001001"));
    }
}
