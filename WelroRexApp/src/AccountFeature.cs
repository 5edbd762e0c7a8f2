/*
 * Names three account-level features as values of an internal enum.
 */
namespace WelroRex.App;

internal enum AccountFeature { DualScreen, QuickSwitch, ReferenceResume }
