// Stand-in for the iikoFront SDK (Resto.Front.Api): the terminal, its sections and tables.
namespace Resto.Front.Api.Data.Organization
{
    using System;

    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface ITerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    using System;
    using System.Collections.Generic;

    public interface IRestaurantSection
    {
        Guid Id { get; }

        string Name { get; }

        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        Guid Id { get; }

        int Number { get; }
    }
}
