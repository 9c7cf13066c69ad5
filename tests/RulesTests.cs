/*
 * Unit checks that run without a server. They cover the Rx string helpers, CoreToken's round trip
 * and expiry against Token.Parse, and how Cluster parses a query string and writes it back.
 */
using System;
using Lanralin.Core;
using Lanralin.CoreClient;
using LanralinSecure;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    public class RulesTests
    {
        [Fact]
        public void RxKeepsTheLastMatch()
        {
            Assert.True("TEVA^row:12" == (rx)@"(.)\^");
            Assert.Equal("TEV", rx.Pre);
            Assert.Equal("A", rx.D1);
            Assert.Equal("row:12", rx.Post);
            Assert.False("TEVA" == (rx)@"\^");
            Assert.Equal("TEV", rx.Pre);
            // Only the leading a matches the anchored pattern, so a1 becomes x1.
            Assert.Equal("x1", "a1".RxReplace("^a", "x"));
        }

        [Fact]
        public void TokenRoundTripsAndExpires()
        {
            CoreToken t = new CoreToken("internal", "dana;x=1", "net.tcp://h:1", "sw", "1.0", "m/u", DateTime.Now.AddMinutes(1));
            CoreToken back;
            // The user id keeps its ';' and '=' through ToString and TryParse, and both the id and
            // the token hash survive the round trip.
            Assert.True(CoreToken.TryParse(t.ToString(false), out back, true));
            Assert.Equal("dana;x=1", back.UserId);
            Assert.Equal(t.Id, back.Id);
            string err;
            Assert.Equal(t.Id, Token.Parse(t.ToString(false), new Security.Config(), out err).Id);
            Assert.Equal(Security.CalcTokenHash(t.ToString(false)), Security.CalcTokenHash(back.ToString(false)));

            // A token that expired a second ago is refused by both parsers, and Token.Parse
            // reports token expired.
            string old = new CoreToken("internal", "dana", "", "", "", "", DateTime.Now.AddSeconds(-1)).ToString(false);
            Assert.False(CoreToken.TryParse(old, out back, true));
            Assert.Null(Token.Parse(old, new Security.Config(), out err));
            Assert.Equal("token expired", err);
            // A bare id and user string is not accepted as a token.
            Assert.False(CoreToken.TryParse("id=1;user=dana", out back, false));
        }

        [Fact]
        public void ClusterQueryParsesAndWritesBack()
        {
            // The query splits on ';' into items, fields, context and header options, and each
            // list splits on ','.
            Cluster c = new Cluster(null, "TEVA,bank;last,name;acc1;bank");
            Assert.Equal(new[] { "TEVA", "bank" }, c.Items.ConvertAll(i => i.Symbol));
            Assert.Equal("name", c.Columns[1].Symbol);
            Assert.Equal("acc1", c.Context.Symbol);
            Assert.Equal("bank", c.HeadersOption[0]);

            c.Add(new Item("LUMI"));
            c.Context = null;
            c.HeadersOption.Clear();
            // Once the context and headers are cleared, Query holds only items and fields. A query
            // with no items keeps its leading ';' in ToString.
            Assert.Equal("TEVA,bank,LUMI;last,name", c.Query);
            Assert.Equal(";last", new Cluster(null, ";last").ToString());
        }
    }
}
