namespace VeltaNex.Data.VeltaNexClient;

/// <summary>Handles the event raised after a row has been updated by a data adapter.</summary>
public delegate void VeltaNexRowUpdatedEventHandler(object sender, VeltaNexRowUpdatedEventArgs e);

/// <summary>Handles the event raised before a row is updated by a data adapter.</summary>
public delegate void VeltaNexRowUpdatingEventHandler(object sender, VeltaNexRowUpdatingEventArgs e);
