/*
 * Binds the caller identity from the "prisanix-user" request header to PrisanixCallContext for one
 * server call, and unbinds it when the delegate returns or throws.
 */
using Grpc.Core;
using Prisanix.Remote.Abstractions;

namespace Prisanix.Remote.Grpc;

/// <summary>
/// Leagă utilizatorul (metadata gRPC "prisanix-user") de <see cref="PrisanixCallContext"/>
/// pe durata execuției apelului pe server.
/// </summary>
internal static class GrpcServerCallScope
{
    internal static T Run<T>(ServerCallContext context, Func<T> action)
    {
        // The using scope disposes the binding even if the action throws.
        using var _ = PrisanixCallContext.BindUser(ReadUser(context));

        return action();
    }

    internal static void Run(ServerCallContext context, Action action)
    {
        using var _ = PrisanixCallContext.BindUser(ReadUser(context));

        action();
    }

    private static Guid? ReadUser(ServerCallContext context)
    {
        var entry = context.RequestHeaders.Get("prisanix-user");
        // A missing, blank or non-GUID header yields null, so the call still runs with a null user
        // instead of failing.
        if (entry is null || string.IsNullOrWhiteSpace(entry.Value))
            return null;

        return Guid.TryParse(entry.Value, out var u) ? u : null;
    }
}
