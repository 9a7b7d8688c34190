using Oblatix.ManicTime.Server.ProductivityAndCategories.OverrideLocks;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.ProductivityAndCategories.OverrideLocks;

/// <summary>
/// An assignment override for one user.
/// </summary>
public record AssignmentEntityUser(int? TenantId, int UserId) : AssignmentEntity(TenantId);
