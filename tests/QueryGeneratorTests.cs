/*
 * Checks the SQL text that DBQueryGenerator builds for each database product without any server.
 * Generator makes a DatabaseConnection without running its constructor and sets only its private
 * product field by reflection, so each test exercises text building alone. The expected strings
 * hold the tabs, Environment.NewLine breaks and doubled spaces exactly as built, so any change in
 * layout breaks them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using NationalInstruments.TestStand.PropertyLoader.AldeLor;
using Xunit;

namespace AldeLor.Tests
{
    /// <summary>
    /// The SQL that DBQueryGenerator builds for each database product.
    /// </summary>
    public class QueryGeneratorTests
    {
        /// <summary>
        /// Line breaks follow the platform, so the expected SQL is built from this value rather
        /// than a fixed newline.
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        /// <summary>
        /// A generator for a product that no server here runs: the connection only carries the
        /// product the generator reads.
        /// </summary>
        private static DBQueryGenerator Generator(string product)
        {
            // GetUninitializedObject skips the constructor, so no connection is opened and every
            // field except the one set below keeps its default value.
            DatabaseConnection connection = (DatabaseConnection)RuntimeHelpers.GetUninitializedObject(typeof(DatabaseConnection));
            // The enum member is 'DBMSTypes_' plus the product, so "Oracle" parses to
            // DBMSTypes_Oracle, and a name with no matching member makes Enum.Parse throw.
            typeof(DatabaseConnection).GetField("mDatabase", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(connection, Enum.Parse<DBMSTypes>("DBMSTypes_" + product));
            return new DBQueryGenerator(connection);
        }

        [Theory]
        [InlineData("SQLServer", "[T]", "[", "]")]
        [InlineData("MySQL", "`T`", "`", "`")]
        [InlineData("Oracle", "\"T\"", "\"", "\"")]
        [InlineData("Unknown", "", "\"", "\"")]
        public void NamesAreQuotedAsTheProductQuotesThem(string product, string quotedName, string prefix, string suffix)
        {
            DBQueryGenerator generator = Generator(product);
            // For the Unknown product the table name is dropped entirely, leaving an empty line
            // after FROM, while QuotePrefix and QuoteSuffix still report double quotes.
            Assert.Equal("SELECT\t" + NL + "*" + NL + " FROM " + NL + quotedName + NL, generator.BuildSelectTableSQLStatement("T"));
            Assert.Equal((prefix, suffix), (generator.QuotePrefix, generator.QuoteSuffix));
        }

        [Theory]
        [InlineData("MySQL", "WHERE NAME='O''Brien\\\\' AND CATEGORY=''")]
        [InlineData("Oracle", "WHERE NAME='O''Brien\\' AND CATEGORY is NULL")]
        public void WhereClauseEscapesValues(string product, string expected)
        {
            DBQueryGenerator generator = Generator(product);
            LinkedList<List<string>> filter = new LinkedList<List<string>>();
            filter.AddLast(new List<string> { "NAME", "O'Brien\\" });
            filter.AddLast(new List<string> { "CATEGORY", "" });
            generator.Filter = filter;
            // The single quote is doubled for both products, the backtick product also doubles the
            // backslash, and the empty value becomes ='' there but 'is NULL' for Oracle;
            // conditions are joined with AND in list order.
            Assert.Equal(expected, generator.AddWhereClauseToSQL(""));
        }

        [Theory]
        [InlineData("Access", "[ID]\t AUTOINCREMENT NOT NULL PRIMARY KEY,", "[CATEGORY]\t LONGTEXT NOT NULL,")]
        [InlineData("SQLServer", "[ID]\t INT NOT NULL IDENTITY(1,1) PRIMARY KEY,", "[CATEGORY]\tVARCHAR(8000) NOT NULL,")]
        [InlineData("MySQL", "`ID`\t INT AUTO_INCREMENT NOT NULL PRIMARY KEY,", "`CATEGORY`\t VARCHAR(8000) NOT NULL,")]
        [InlineData("Sybase", "\"ID\"\t INTEGER NOT NULL PRIMARY KEY DEFAULT AUTOINCREMENT,", "\"CATEGORY\"\t VARCHAR(32767) NOT NULL,")]
        [InlineData("Oracle", "\"ID\"\t INTEGER GENERATED AS IDENTITY PRIMARY KEY,", "\"CATEGORY\"\t VARCHAR2(4000) NOT NULL,")]
        public void PropertyTableIsCreatedWithTheProductsTypes(string product, string idColumn, string categoryColumn)
        {
            DBQueryGenerator generator = Generator(product);
            // GroupTableName must be set first because the foreign key line of the property table
            // names it.
            generator.GroupTableName = "G";
            // Line indexes tie the test to the column order: 0 is CREATE, 2 is ID, 6 is CATEGORY,
            // 9 is the foreign key and 10 the closing parenthesis.
            string[] lines = generator.BuildCreateTableSQLStatement("P", TableType.Property_Table).Split(NL);
            // The opening quote is the first character of the ID line, and the closing one is ']'
            // for the two bracket products and that same character otherwise, for example '`'
            // twice.
            string q = idColumn.Substring(0, 1), e = product == "Access" || product == "SQLServer" ? "]" : q;
            Assert.Equal($"CREATE  TABLE  {q}P{e}", lines[0]);
            Assert.Equal(idColumn, lines[2]);
            Assert.Equal(categoryColumn, lines[6]);
            Assert.Equal($"CONSTRAINT {q}FK_P{e} FOREIGN KEY ({q}GROUP_ID{e}) REFERENCES {q}G{e} ({q}GROUP_ID{e})", lines[9]);
            Assert.Equal(")", lines[10]);
        }
    }
}
