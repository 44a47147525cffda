/*
 * Marks a job class as running without a data store; subclasses do not inherit it.
 */
using System;

namespace TELTATRO.ETL.DataLoader.Core;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class RunsWithoutDataStoreAttribute : Attribute
{
}
