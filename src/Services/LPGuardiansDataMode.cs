/*
 * The two data modes, Demo and ReadOnly; Demo is the zero default.
 */
namespace LPGuardians.Services;

public enum LPGuardiansDataMode
{
    Demo,
    ReadOnly
}
