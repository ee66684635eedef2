/*
 * Four license states; default(LicenseStatus) is Evaluation, the zero-valued member.
 */
namespace Seed.Core;

public enum LicenseStatus
{
    Evaluation,
    Grace,
    Active,
    Blocked
}
