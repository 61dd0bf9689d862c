using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>Merkezden gelen zorunlu güncelleme direktifini işler.</summary>
public interface IUpdateDirectiveHandler
{
    Task HandleAsync(UpdateDirective directive, CancellationToken ct);
}
