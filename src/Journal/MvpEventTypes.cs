/*
 * Lists the journal event names that JournalTailer forwards; a line whose event is not in Allowed
 * is dropped. The names are grouped by theme: navigation and exploration, economy and combat,
 * exobiology, colonisation, and statistics and materials. Adding a name here is enough for that
 * event to be forwarded. ScanOrganic also gets position fields in JournalTailer.
 */
namespace EDCompanion.Reader.Journal;

public static class MvpEventTypes
{
    /// <summary>
    /// StringComparer.Ordinal is case-sensitive, so "fsdjump" would not match "FSDJump".
    /// </summary>
    public static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        // Navigation
        "LoadGame",
        "Location",
        "FSDJump",
        "StartJump",
        "SupercruiseEntry",
        "SupercruiseExit",
        "Docked",
        "Undocked",
        "DockingRequested",
        "ApproachSettlement",
        "NavRouteClear",
        "FSSDiscoveryScan",
        "FSSAllBodiesFound",
        "Scan",
        "SAAScanComplete",
        "FSSBodySignals",
        "SAASignalsFound",
        "Touchdown",
        "FSSSignalDiscovered",
        "ScanBaryCentre",
        // Économie / combat
        "Loadout",
        "MarketBuy",
        "MarketSell",
        "Rank",
        "Progress",
        "Promotion",
        "Reputation",
        "Powerplay",
        "PowerplayMerits",
        "PowerplayRank",
        "Bounty",
        "FactionKillBond",
        "PVPKill",
        "ShipTargeted",
        "MissionAccepted",
        "MissionCompleted",
        "MissionFailed",
        "MissionRedirected",
        "ShipyardBuy",
        "Died",
        "RefuelAll",
        "RefuelPartial",
        "Repair",
        "RepairAll",
        "BuyAmmo",
        "RedeemVoucher",
        "PayFines",
        "PayBounties",
        "CrewHire",
        "NpcCrewPaidWage",
        "ModuleBuy",
        "ModuleSell",
        "SellExplorationData",
        "MultiSellExplorationData",
        "CommunityGoalReward",
        "MiningRefined",
        // Exobiologie
        "ProspectedAsteroid",
        "ScanOrganic",
        "SellOrganicData",
        // Colonisation
        "ColonisationSystemClaim",
        "ColonisationBeaconDeployed",
        "ColonisationConstructionDepot",
        "ColonisationContribution",
        // Statistiques et matériaux
        "Statistics",
        "Materials",
        "MaterialCollected",
    };
}
