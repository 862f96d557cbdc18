/*
 * Opens a connection, recreates a city table, inserts three rows in one transaction, then reads
 * the rows back in id order and prints them. The first command-line argument, if given, replaces
 * the default connection string.
 */
using VeltaNex.Data.VeltaNexClient;

string connectionString = args.Length > 0 ? args[0] : "server=127.0.0.1;port=33000;database=demodb";

using var connection = new VeltaNexConnection(connectionString);
connection.Open();
Console.WriteLine("Connected to {0}, {1}", connection.DataSource, connection.ServerVersion);

// Both statements go to the broker as one command text through a single ExecuteNonQuery call.
using (var command = new VeltaNexCommand("DROP TABLE IF EXISTS city; CREATE TABLE city(id INT PRIMARY KEY, name VARCHAR(40), population BIGINT)", connection))
{
    command.ExecuteNonQuery();
}

using (VeltaNexTransaction transaction = connection.BeginTransaction())
{
    // The command joins the transaction, so Commit makes all three rows permanent together.
    using var insert = new VeltaNexCommand("INSERT INTO city(id, name, population) VALUES (@id, @name, @population)", connection, transaction);
    var id = insert.Parameters.Add(new VeltaNexParameter("@id", VeltaNexDataType.CCI_U_TYPE_INT));
    var name = insert.Parameters.Add(new VeltaNexParameter("@name", VeltaNexDataType.CCI_U_TYPE_STRING));
    var population = insert.Parameters.Add(new VeltaNexParameter("@population", VeltaNexDataType.CCI_U_TYPE_BIGINT));
    // The three parameters are added once, and only their values change for each row before the
    // command runs again.
    foreach (var (cityId, cityName, cityPopulation) in new[] { (1, "Lisbon", 545923L), (2, "Seoul", 9586195L), (3, "Quito", 2800388L) })
    {
        id.Value = cityId;
        name.Value = cityName;
        population.Value = cityPopulation;
        insert.ExecuteNonQuery();
    }
    transaction.Commit();
}

using (var query = new VeltaNexCommand("SELECT id, name, population FROM city ORDER BY id", connection))
using (VeltaNexDataReader reader = query.ExecuteReader())
{
    while (reader.Read())
    {
        Console.WriteLine("{0} {1} {2}", reader.GetInt32(0), reader.GetString(1), reader.GetInt64(2));
    }
}
