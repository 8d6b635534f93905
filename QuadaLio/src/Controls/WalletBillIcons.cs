/*
 * Turns a wallet bill's numeric business type or status code into an asset name and loads that PNG
 * from the presentation assets, caching each bitmap by name. TypeName and StatusName build the
 * name; TypeImage and StatusImage pass it to Load, which opens the file only on the first request
 * for that name. Unknown types map to "other", and unknown or null statuses map to "processing".
 */
using System;
using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace QuadaLio.Controls;

public static class WalletBillIcons
{
    /// <summary>
    /// Keyed by the full asset name. Wrapping each bitmap in a Lazy means that if two threads race
    /// in GetOrAdd, only the stored Lazy's factory runs, so the file is opened once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Bitmap>> Images = new();

    public static string TypeName(int bizType) =>
        "wallet_bill_type_" + bizType switch
        {
            1 => "recharge",
            2 => "withdraw",
            3 => "transfer_out",
            4 => "transfer_in",
            5 => "red_packet_send",
            6 => "red_packet_receive",
            7 => "red_packet_refund",
            8 => "freeze",
            9 => "unfreeze",
            10 => "points_exchange",
            11 => "pretty_number_purchase",
            12 => "pretty_number_renew",
            13 => "activity_reward",
            14 => "balance_migration",
            _ => "other"
        };

    /// <summary>
    /// A null code leaves the switch input null and falls to "processing". " Pending " becomes
    /// "pending", which maps to the same name as "pending_payment".
    /// </summary>
    public static string StatusName(string code) =>
        "wallet_bill_status_" + (code?.Trim().ToLowerInvariant()) switch
        {
            "success" => "success",
            "pending" or "pending_payment" => "pending_payment",
            "reviewing" => "reviewing",
            "payout_pending" => "payout_pending",
            "failed" => "failed",
            "rejected" => "rejected",
            "timeout" => "timeout",
            "closed" => "closed",
            "refunded" => "refunded",
            _ => "processing"
        };

    public static Bitmap? TypeImage(int bizType) => Load(TypeName(bizType));
    public static Bitmap? StatusImage(string code) => Load(StatusName(code));

    private static Bitmap? Load(string name)
    {
        // If the asset is missing, AssetLoader.Open throws inside Value, and that exception
        // surfaces to the TypeImage or StatusImage caller.
        return Images.GetOrAdd(name, key => new Lazy<Bitmap>(() =>
        {
            using var stream = AssetLoader.Open(new Uri(
                $"avares://QuadaLio.Presentation/Assets/WalletBills/{key}.png"));
            return new Bitmap(stream);
        })).Value;
    }
}
