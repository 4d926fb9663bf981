/*
 * Internal contract for running a preview request into a sink under a scope.
 */
namespace HWEncVppPreview.Core;

internal interface IRawOwnedBackend
{
    Task<PreviewRunResult> RunOwnedAsync(PreviewRequest request, IRawOwnedSink sink, RawOwnershipScope scope, CancellationToken cancellationToken = default);
}
