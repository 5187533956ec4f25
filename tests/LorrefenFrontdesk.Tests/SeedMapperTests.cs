using Lorrefen.TravMis.Mis;
using Lorrefen.TravMis.Seed;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Lorrefen.Tests
{
    public class SeedMapperTests
    {
        private static JObject Pnr(string legScope1, string legScope2)
        {
            return new JObject
            {
                ["record_locator"] = "ABC123",
                ["pcc"] = "3XK1",
                ["booking_date"] = "2026-12-01T09:30:00",
                ["passengers"] = new JArray
                {
                    new JObject { ["passenger_number"] = 1, ["last_name"] = "DOE", ["first_name"] = "JANE", ["passenger_type"] = "Adult", ["email"] = "jane@x.test", ["phone"] = "" },
                    new JObject { ["passenger_number"] = 2, ["last_name"] = "DOE", ["first_name"] = "JOHN", ["passenger_type"] = "", ["email"] = "JANE@x.test", ["phone"] = "0123" }
                },
                ["air_segments"] = new JArray
                {
                    new JObject
                    {
                        ["segment_number"] = 1, ["origin"] = new JObject { ["code"] = "LHR" }, ["destination"] = new JObject { ["code"] = "JFK" },
                        ["carrier_code"] = "BA", ["flight_number"] = "117", ["departure"] = "2027-01-10T08:30:00", ["flown_miles"] = 3451,
                        ["legs"] = new JArray { new JObject { ["domestic_or_international"] = legScope1, ["carbon_emission_economy"] = "512.345" } }
                    },
                    new JObject
                    {
                        ["segment_number"] = 2, ["origin"] = new JObject { ["code"] = "JFK" }, ["destination"] = new JObject { ["code"] = "BOS" },
                        ["carrier_code"] = "BA", ["flight_number"] = "1520", ["departure"] = "2027-01-10T14:00:00", ["flown_miles"] = 187,
                        ["legs"] = new JArray { new JObject { ["domestic_or_international"] = legScope2, ["carbon_emission_economy"] = "40" } }
                    }
                }
            };
        }

        private static JArray Fares(string currency2)
        {
            return new JArray
            {
                new JObject { ["fq_number"] = 2, ["currency"] = currency2, ["passenger_numbers"] = new JArray { 2 }, ["base"] = "100.005", ["taxes"] = "20", ["segment_numbers"] = new JArray { 2 } },
                new JObject { ["fq_number"] = 1, ["currency"] = "GBP", ["passenger_numbers"] = new JArray { 2, 1 }, ["base"] = "300", ["taxes"] = "50.5", ["segment_numbers"] = new JArray { 1, 2 } }
            };
        }

        [Fact]
        public void BuildsFaresPerQuoteAndPassengerWithCarbonAndMiles()
        {
            var di = new List<DiLine> { new DiLine { Line = 1, Text = "DI.FT-REF 1" } };
            JObject seed = SeedMapper.Build(Pnr("I", "D"), Fares("GBP"), "BOS", "ZZA", "gbp", di);

            Assert.Equal("ABC123", (string)seed["record_locator"]);
            Assert.Equal("2026-12-01", (string)seed["created_date"]);
            Assert.Equal("INTERNATIONAL", (string)seed["journey_scope"]);
            Assert.Equal(new[] { "jane@x.test" }, seed["emails"].ToObject<string[]>());
            Assert.Equal("0123", (string)seed["phones"][0]["number"]);

            JArray fares = (JArray)seed["fares"];
            Assert.Equal(new[] { "1/1", "1/2", "2/2" }, new[] { 0, 1, 2 }.Select(i => fares[i]["fq_number"] + "/" + fares[i]["passenger_number"]).ToArray());
            Assert.Equal("DOE/JANE", (string)fares[0]["passenger_name"]);
            Assert.Equal("552.35", (string)fares[0]["co2_kg"]);
            Assert.Equal("3638.00", (string)fares[0]["miles"]);
            Assert.Equal("100.01", (string)fares[2]["filed"]);
            Assert.Equal("1144.69", (string)seed["co2_kg"]);
            Assert.Equal("GBP", (string)seed["exchange_rate"]["from"]);
            Assert.Equal("1", (string)seed["exchange_rate"]["rate"]);
            Assert.Equal("DI.FT-REF 1", (string)seed["di_lines"][0]["text"]);
        }

        [Fact]
        public void NumericAmountsReadTheSameUnderACommaDecimalCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
                JObject pnr = Pnr("I", "D");
                pnr["air_segments"][0]["legs"][0]["carbon_emission_economy"] = 512.345;
                JArray fares = Fares("GBP");
                fares[1]["taxes"] = 50.5;

                JObject fare = (JObject)SeedMapper.Build(pnr, fares, "BOS", "ZZA", "GBP", null)["fares"][0];
                Assert.Equal("552.35", (string)fare["co2_kg"]);
                Assert.Equal("50.50", (string)fare["taxes"]);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ScopeAndExchangeRateNeedEveryLegAndFareToAgree()
        {
            JObject mixed = SeedMapper.Build(Pnr("D", "D"), Fares("USD"), null, "", "GBP", null);
            Assert.Equal("DOMESTIC", (string)mixed["journey_scope"]);
            Assert.Equal(JTokenType.Null, mixed["exchange_rate"].Type);
            Assert.Equal(JTokenType.Null, mixed["agent_sign"].Type);

            JObject unknown = SeedMapper.Build(Pnr("D", ""), new JArray(), null, "ZZA", "GBP", null);
            Assert.Equal(JTokenType.Null, unknown["journey_scope"].Type);
            Assert.Equal(JTokenType.Null, unknown["exchange_rate"].Type);
        }
    }
}
