/*
 * Plain data types for races, their runners and sold tickets, plus an exception for business-rule
 * failures; they hold defaults and no logic.
 */
namespace ToteFlow.Engine;

/// <summary>Business rule failure.</summary>
public class UserError : Exception
{
    public int Status { get; }
    /// <summary>
    /// The status code defaults to 400 when none is given.
    /// </summary>
    public UserError(string message, int status = 400) : base(message) => Status = status;
}

/// <summary>A runner in a race.</summary>
public class Runner
{
    public int No { get; set; }
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Odds { get; set; } = "";
    public bool OwnerPaid { get; set; }
}

/// <summary>A race with its runners and result.</summary>
public class Race
{
    /// <summary>
    /// Non-nullable with no real default, so it must be set after construction.
    /// </summary>
    public string Id { get; set; } = null!;
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public string Sponsor { get; set; } = "";
    /// <summary>
    /// New races start as "upcoming" in "tote" mode.
    /// </summary>
    public string Status { get; set; } = "upcoming";
    public List<int> Winners { get; set; } = new();
    public bool Abandoned { get; set; }
    public List<List<int>> Placings { get; set; } = new();
    public long? ClosedAt { get; set; }
    public long? ResultAt { get; set; }
    public long? ClosesAt { get; set; }
    public double Price { get; set; }
    public string Mode { get; set; } = "tote";
    public double? CharityPct { get; set; }
    /// <summary>
    /// A path relative to the media folder; when empty, ScheduleAuto queues nothing.
    /// </summary>
    public string Video { get; set; } = "";
    public List<Runner> Runners { get; set; } = new();
}

/// <summary>One bet line on a sold ticket.</summary>
public class Ticket
{
    public long Serial { get; set; }
    /// <summary>
    /// Like Id on Race, these have no default and must be set.
    /// </summary>
    public string Code { get; set; } = null!;
    public string Check { get; set; } = null!;
    public string RaceId { get; set; } = null!;
    /// <summary>
    /// New tickets default to a "win" bet with status "valid".
    /// </summary>
    public string Bet { get; set; } = "win";
    public int Horse { get; set; }
    public int Units { get; set; }
    public double Price { get; set; }
    public double Amount { get; set; }
    public string Status { get; set; } = "valid";
    public long SoldAt { get; set; }
    public string Txn { get; set; } = null!;
    public string Terminal { get; set; } = null!;
    public long? VoidedAt { get; set; }
    public string? VoidReason { get; set; }
    public long? PaidAt { get; set; }
    public double PaidAmount { get; set; }
    public string? PaidBy { get; set; }
    public int Reprints { get; set; }

    /// <summary>
    /// Defaults to "cash" when no method is set.
    /// </summary>
    public string PayMethod { get; set; } = "cash";

    /// <summary>Selected runner numbers for bets on more than one runner.</summary>
    public List<int>? Sel { get; set; }
    /// <summary>Captured odds for the combination at purchase, e.g. "9-1".</summary>
    public string? Odds { get; set; }
}
