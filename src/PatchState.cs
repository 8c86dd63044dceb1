/// <summary>
/// Three states numbered 0 to 2 in order, so a default PatchState is Ready.
/// </summary>
enum PatchState
{
    Ready,
    Update,
    Installed
}
