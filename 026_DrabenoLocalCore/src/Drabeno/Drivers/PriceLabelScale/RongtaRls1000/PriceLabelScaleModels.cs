namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;
