using System;

namespace Galvotec.Pos.Contracts.Realtime;

// Ekran mutfak tezgahını istasyon reddedildiğinde bilgilendirir.
public sealed record KitchenStationRejectedEvent(string Station, string Code, string Message, DateTimeOffset At);
