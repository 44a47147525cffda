/*
 * One process-wide SimpleInjector container, created on first access to Instance and shared by
 * every caller.
 */
using System;
using SimpleInjector;

namespace TELTATRO.ETL.DataLoader.Core;

public class SimpleContainer
{
    private SimpleContainer()
    {
    }

    private static readonly Lazy<Container> lazy = new Lazy<Container>(() => new Container());

    public static Container Instance => lazy.Value;
}
