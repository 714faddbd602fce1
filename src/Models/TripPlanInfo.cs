/*
 * Immutable record of a planned trip destination: its name, coordinates and UTC arrival time.
 */
using System;

namespace Seltabex.Display.Models;

public sealed record TripPlanInfo(string DestinationName, double Latitude, double Longitude, DateTime ArrivalUtc);
