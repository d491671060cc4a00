/*
 * Exception that carries a TillModule value, exposed as Module.
 */
using System;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

internal sealed class ModuleSwitchedOffException(TillModule module) : Exception
{
    public TillModule Module { get; } = module;
}
