using System;

namespace BravelyAccount.Onboarding;

/// <summary>
/// A capability the user grants. <see cref="PermissionKind"/> is a free string on
/// purpose, so a new kind does not require a schema change here.
/// </summary>
public sealed record PermissionExperienceStep : ExperienceStep
{
    internal PermissionExperienceStep(string id, string title, string permissionKind, string? body)
        : base(id, title, optional: false)
    {
        // A blank kind is rejected because it would not name any capability to grant.
        ArgumentException.ThrowIfNullOrWhiteSpace(permissionKind);

        PermissionKind = permissionKind;
        // Body is declared nullable, but this line turns null into empty, so once built it is
        // never null.
        Body = body ?? string.Empty;
    }

    public string PermissionKind { get; }

    public string? Body { get; }

    public override ExperienceStepKind Kind => ExperienceStepKind.Permission;
}
