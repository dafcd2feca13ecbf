global using Melmedex.Addins.Infrastructure.StaticHelpers;
global using Melmedex.Core.DataModel;
global using Melmedex.Core.Locale;
global using Melmedex.UI;
global using Melmedex.UI.Interfaces;
global using Locale = Melmedex.Core.Locale;
global using StringConstants = Melmedex.Simulation.Core.DataModel.StringConstants;
