/*
 * Lists the states a native account store can report, each with a fixed value.
 */
namespace LorleNia.Windows.Phone.Account;

public enum NativeAccountStoreStatus
{
    Ready = 0,
    LeaseHeld = 1,
    ForeignOrUnsafe = 2,
    IoError = 3,
    Disposed = 4,
}
