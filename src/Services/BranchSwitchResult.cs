/*
 * Carries whether a branch switch succeeded and the message to show.
 */
namespace GardaNo.Services;

public sealed record BranchSwitchResult(bool Success, string Message);
