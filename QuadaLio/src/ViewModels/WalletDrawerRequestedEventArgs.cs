/*
 * Carries one immutable flag, IsRecharge, along with a request for the wallet drawer.
 */
using System;

namespace QuadaLio.ViewModels;

internal sealed class WalletDrawerRequestedEventArgs : EventArgs
{
    public WalletDrawerRequestedEventArgs(bool isRecharge)
    {
        IsRecharge = isRecharge;
    }

    public bool IsRecharge { get; }
}
