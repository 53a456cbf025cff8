namespace ToteFlow.Engine;

public class RaceCalc
{
    public bool Fixed;
    public double Pool;
    public double Units;
    public double Tickets;
    /// <summary>
    /// The three pools start null, so PoolFor returns null even for a known bet name until the
    /// matching pool is assigned.
    /// </summary>
    public PoolCalc Win, Place, Forecast;
    public Dictionary<string, double> UnitsByHorse = new();
    public Dictionary<string, double> Projected = new();
    public double CarryIn;
    public double CarryOut;
    public double Net;
    public Dictionary<string, double> Dividends = new();
    public Dictionary<string, double> Liability = new();
    public double MaxLiability;
    public double CharityDeduction;
    public double PayoutsDue;
    public double Retained;
    public double Breakage;
    public double CharityTotal;
    public double Profit;
    public bool Resulted;

    /// <summary>
    /// Maps a bet name to its pool by exact, case-sensitive match, so "Win" or any unknown name
    /// returns null rather than throwing, and callers must check for null.
    /// </summary>
    public PoolCalc? PoolFor(string bet) => bet switch
    {
        "win" => Win,
        "place" => Place,
        "forecast" => Forecast,
        _ => null,
    };
}

/// <summary>One pool's figures (win, place or forecast) inside a race's calculation.</summary>
public class PoolCalc
{
    public double Pool;
    public double Charity;
    public double Net;
    public double Units;
    public double Tickets;
    public Dictionary<string, double> UnitsByHorse = new();
    public Dictionary<string, double> UnitsByCombo = new();
    public Dictionary<string, double> Projected = new();
    public Dictionary<string, double> Dividends = new();
    public double Payouts;
    public double Retained;
    public double Breakage;
    public int Places;
    public List<int> Placed = new();
    public List<string> Combos = new();
}

public class OddsInfo
{
    public double N;
    public double D;
    public double Value;
    public string Text;
}

public class EventSummary
{
    public double Receipts;
    public double Charity;
    public double PayoutsDue;
    public double Paid;
    public double Uncollected;
    public double PendingPools;
    public double Tickets;
    public double Voids;
    public double VoidValue;
    /// <summary>
    /// ByBet starts with all three bet keys set to zero, so adding into the entry for a known bet
    /// works without first checking that the key exists.
    /// </summary>
    public Dictionary<string, double> ByBet = new()
        { ["win"] = 0, ["place"] = 0, ["forecast"] = 0 };
    public double CashSales;
    public double CardSales;
    public double CarryPending;
    public double OwnerPrizes;
    public double CashInHand;
    public double CharityAfterPrizes;
    /// <summary>
    /// Each entry pairs a race with its calculation as a named tuple, so the two stay together when
    /// the list is iterated.
    /// </summary>
    public List<(Race race, RaceCalc calc)> Races = new();
    public List<OwnerPrize> OwnerPrizeList = new();
}

public class OwnerPrize
{
    /// <summary>
    /// Race is declared non-null but starts unset, because the null-forgiving initializer only
    /// silences the compiler, so it must be assigned before use.
    /// </summary>
    public Race Race = null!;
    public double Amount;
    public List<OwnerPrizeWinner> Winners = new();
}

public class OwnerPrizeWinner
{
    public int No;
    /// <summary>
    /// Name may be null, while Owner is declared non-nullable.
    /// </summary>
    public string? Name;
    public string Owner;
    public double Amount;
}
