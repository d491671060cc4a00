namespace RalteTor.Edge.Shared;

/// <summary>A till section the business can switch off. Several names stand for one module.</summary>
public enum TillModule
{
    Reservations, Customers, DeviceRental, DeviceService, GameExchange, Shifts, Promotions, PcStations,
    TableReservations = Reservations, Rentals = DeviceRental, RentalStock = DeviceRental,
    Services = DeviceService, DeviceServices = DeviceService, GameExchanges = GameExchange,
    TableOffers = Promotions, CustomerExperience = Promotions, MachineControl = PcStations,
}
