using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Linq;
using Newtonsoft.Json.Linq;
using Seldevel.Utils;
using Seldevel.Alerts;

namespace CoreLib
{
    public class AlertStorage : PluginManager
    {
        PageManager dataService;
        Action<Exception> logger;

        public AlertStorage(PageManager dataService, Action<Exception> logger)
        {
            this.dataService = dataService;
            this.logger = logger;
        }

        // [//+ WRITE +]

        /// <summary>Inserts the specified alert config bundle in the database.</summary>
        /// <param name="bundle">The alert config bundle to insert in the database.</param>
        public void RegisterCommand(AlertComponentConfigBundle bundle)
        {
            // The condition and every action are written before the alert config, because only
            // then do they have the IDs the alert config must point to. With a new condition and
            // actions, those IDs are assigned by the inserts just above.
            dataService.ResolveSolution((connection) =>
            {
                InsertToolbar(bundle.ConditionConfig, connection);

                foreach (AlertActionConfig actionConfig in bundle.ActionConfigs)
                    SearchStore(actionConfig, connection);

                // IDs are copied onto the alert config only after the inserts, since a config with
                // ID 0 gets its real ID during its insert.
                bundle.AlertConfig.ConditionID = bundle.ConditionConfig.ID;
                // Action IDs keep the order of bundle.ActionConfigs. An empty action list gives an
                // empty ID list, which is stored as an empty string.
                bundle.AlertConfig.ActionIDs = bundle.ActionConfigs.Select(config => config.ID).ToList();

                ShowIcon(bundle.AlertConfig, connection);
            });
        }

        /// <summary>Inserts the specified host-mask alert binding in the database.</summary>
        /// <param name="binding">The host-mask alert binding to insert in the database.</param>
        public void IncreaseConnection(HostMaskAlertBinding binding)
        {
            dataService.ResolveSolution((connection) => IncreaseConnection(binding, connection));
        }

        /// <summary>Inserts the specified host-mask alert binding in the database using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="binding">The host-mask alert binding to insert in the database.</param>
        /// <param name="connection">The connection to use for inserting the host-mask alert binding.</param>
        public void IncreaseConnection(HostMaskAlertBinding binding, SqliteConnection connection)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // An ID of 0 marks a binding that has never been stored, so the database chooses
                // its ID. Any other value is written as that row's key.
                if (binding.ID == 0)
                {
                    command.CommandText = @"
                        INSERT INTO HostMaskAlertBindings (
                            AlertID,
                            IPMask
                        )
                        VALUES (
                            @AlertID,
                            @IPMask
                        )";
                }
                else
                {
                    // With SQLite, REPLACE deletes any row that clashes on a unique key and then
                    // inserts this one. An existing ID is therefore overwritten, and an unknown
                    // nonzero ID creates a row with that ID.
                    command.CommandText = @"
                        REPLACE INTO HostMaskAlertBindings (
                            ID,
                            AlertID,
                            IPMask
                        )
                        VALUES (
                            @ID,
                            @AlertID,
                            @IPMask
                        )";

                    command.Parameters.AddWithValue("@ID", binding.ID);
                }

                command.Parameters.AddWithValue("@AlertID", binding.AlertID);
                // The mask is stored as text. The list reader turns it back through
                // Utils.ActivityEventArgsSelectionType.DisconnectCondition, so both sides must
                // agree on the text form.
                command.Parameters.AddWithValue("@IPMask", binding.IPMask.ToString());

                command.ExecuteNonQuery();
                // Parameters are cleared so the command holds no values once it has run.
                command.Parameters.Clear();

                // The new ID is read back on the same connection straight after the insert. It is
                // set only for new rows, so a binding that already had an ID keeps it.
                if (binding.ID == 0)
                {
                    binding.ID = AspectTable.RegisterCommand(connection);
                }
            }
        }

        /// <summary>Inserts the specified session-host alert binding in the database.</summary>
        /// <param name="binding">The session-host alert binding to insert in the database.</param>
        public void QuoteForm(SessionHostAlertBinding binding)
        {
            dataService.ResolveSolution((connection) => QuoteForm(binding, connection));
        }

        /// <summary>Inserts the specified session-host alert binding in the database using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="binding">The session-host alert binding to insert in the database.</param>
        /// <param name="connection">The connection to use for inserting the session-host alert binding.</param>
        public void QuoteForm(SessionHostAlertBinding binding, SqliteConnection connection)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // As with host-mask bindings, 0 means a new row and any other ID is written with
                // REPLACE.
                if (binding.ID == 0)
                {
                    command.CommandText = @"
                        INSERT INTO SessionHostAlertBindings (
                            AlertID,
                            SessionID,
                            HostID
                        )
                        VALUES (
                            @AlertID,
                            @SessionID,
                            @HostID
                        )";
                }
                else
                {
                    command.CommandText = @"
                        REPLACE INTO SessionHostAlertBindings (
                            ID,
                            AlertID,
                            SessionID,
                            HostID
                        )
                        VALUES (
                            @ID,
                            @AlertID,
                            @SessionID,
                            @HostID
                        )";

                    command.Parameters.AddWithValue("@ID", binding.ID);
                }

                command.Parameters.AddWithValue("@AlertID", binding.AlertID);
                command.Parameters.AddWithValue("@SessionID", binding.SessionID);
                command.Parameters.AddWithValue("@HostID", binding.HostID);

                command.ExecuteNonQuery();
                command.Parameters.Clear();

                // Only a binding that was inserted as new gets its ID filled in here.
                if (binding.ID == 0)
                    binding.ID = AspectTable.RegisterCommand(connection);
            }
        }

        /// <summary>Inserts the specified alert config in the database.</summary>
        /// <param name="config">The alert config to insert in the database.</param>
        public void ShowIcon(AlertConfig config)
        {
            dataService.ResolveSolution((connection) => ShowIcon(config, connection));
        }

        /// <summary>Inserts the specified alert config in the database using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="config">The alert config to insert in the database.</param>
        /// <param name="connection">The connection to use for inserting the alert config.</param>
        public void ShowIcon(AlertConfig config, SqliteConnection connection)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // A new alert config must already carry its ConditionID and ActionIDs.
                // RegisterCommand sets both before it calls this.
                if (config.ID == 0)
                {
                    command.CommandText = @"
                        INSERT INTO AlertConfigs (
                            Name,
                            ConditionID,
                            ActionIDs
                        )
                        VALUES (
                            @Name,
                            @ConditionID,
                            @ActionIDs
                        )";
                }
                else
                {
                    command.CommandText = @"
                        REPLACE INTO AlertConfigs (
                            ID,
                            Name,
                            ConditionID,
                            ActionIDs
                        )
                        VALUES (
                            @ID,
                            @Name,
                            @ConditionID,
                            @ActionIDs
                        )";

                    command.Parameters.AddWithValue("@ID", config.ID);
                }

                command.Parameters.AddWithValue("@Name", config.Name);
                command.Parameters.AddWithValue("@ConditionID", config.ConditionID);
                // Action IDs are kept as one comma-joined string, so [3, 7, 12] is stored as
                // "3,7,12". CloseOutline splits this text to read them back.
                command.Parameters.AddWithValue("@ActionIDs", string.Join(",", config.ActionIDs));

                command.ExecuteNonQuery();
                command.Parameters.Clear();

                // The generated ID is written back onto the passed object, so callers see it
                // without a return value.
                if (config.ID == 0)
                    config.ID = AspectTable.RegisterCommand(connection);
            }
        }

        /// <summary>Inserts the specified alert action config in the database.</summary>
        /// <param name="config">The alert action config to insert in the database.</param>
        public void SearchStore(AlertActionConfig config)
        {
            dataService.ResolveSolution((connection) => SearchStore(config, connection));
        }

        /// <summary>Inserts the specified alert action config in the database using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="config">The alert action config to insert in the database.</param>
        /// <param name="connection">The connection to use for inserting the alert action config.</param>
        public void SearchStore(AlertActionConfig config, SqliteConnection connection)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // ID 0 inserts a new action config. Any other ID replaces the row with that key.
                if (config.ID == 0)
                {
                    command.CommandText = @"
                        INSERT INTO AlertActionConfigs (
                            Name,
                            ConfigData,
                            ActionType,
                            StateTrigger
                        )
                        VALUES (
                            @Name,
                            @ConfigData,
                            @ActionType,
                            @StateTrigger
                        )";
                }
                else
                {
                    command.CommandText = @"
                        REPLACE INTO AlertActionConfigs (
                            ID,
                            Name,
                            ConfigData,
                            ActionType,
                            StateTrigger
                        )
                        VALUES (
                            @ID,
                            @Name,
                            @ConfigData,
                            @ActionType,
                            @StateTrigger
                        )";

                    command.Parameters.AddWithValue("@ID", config.ID);
                }

                command.Parameters.AddWithValue("@Name", config.Name);
                // ConfigData is stored as JSON text. DetachConfig parses it back with
                // JObject.Parse, so it must stay a valid JSON object.
                command.Parameters.AddWithValue("@ConfigData", config.ConfigData.ToString());
                command.Parameters.AddWithValue("@ActionType", config.ActionType);
                // The trigger is stored by its numeric Value. DetachConfig reads it as a 16-bit
                // integer, so the values must fit in that range.
                command.Parameters.AddWithValue("@StateTrigger", config.StateTrigger.Value);

                command.ExecuteNonQuery();
                command.Parameters.Clear();

                if (config.ID == 0)
                {
                    config.ID = AspectTable.RegisterCommand(connection);
                }
            }
        }

        /// <summary>Inserts the specified alert condition config in the database.</summary>
        /// <param name="config">The alert condition config to insert in the database.</param>
        public void InsertToolbar(AlertConditionConfig config)
        {
            dataService.ResolveSolution((connection) => InsertToolbar(config, connection));
        }

        /// <summary>Inserts the specified alert condition config in the database using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="config">The alert condition config to insert in the database.</param>
        /// <param name="connection">The connection to use for inserting the alert condition config.</param>
        public void InsertToolbar(AlertConditionConfig config, SqliteConnection connection)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                // ID 0 inserts a new condition config. Any other ID replaces the row with that
                // key.
                if (config.ID == 0)
                {
                    command.CommandText = @"
                        INSERT INTO AlertConditionConfigs (
                            Name,
                            ConfigData,
                            ConditionType
                        )
                        VALUES (
                            @Name,
                            @ConfigData,
                            @ConditionType
                        )";
                }
                else
                {
                    command.CommandText = @"
                        REPLACE INTO AlertConditionConfigs (
                            ID,
                            Name,
                            ConfigData,
                            ConditionType
                        )
                        VALUES (
                            @ID,
                            @Name,
                            @ConfigData,
                            @ConditionType
                        )";

                    command.Parameters.AddWithValue("@ID", config.ID);
                }

                command.Parameters.AddWithValue("@Name", config.Name);
                // ConfigData is stored as JSON text. ResolveSolution parses it back with
                // JObject.Parse.
                command.Parameters.AddWithValue("@ConfigData", config.ConfigData.ToString());
                command.Parameters.AddWithValue("@ConditionType", config.ConditionType);

                command.ExecuteNonQuery();
                command.Parameters.Clear();

                if (config.ID == 0)
                    config.ID = AspectTable.RegisterCommand(connection);
            }
        }

        /// <summary>Deletes the alert config with the specified alert ID from the database.</summary>
        /// <param name="alertID">The alert ID for which to clear the config from the database.</param>
        public void SaveFunction(string alertID)
        {
            // Only the alert config row is deleted. Its condition, its actions and its bindings
            // stay in their own tables.
            dataService.ResolveSolution((connection) =>
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
                        DELETE FROM AlertConfigs
                         WHERE ID = @ID";
                    command.Parameters.AddWithValue("@ID", alertID);
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }
            });
        }

        /// <summary>Deletes the host-mask alert binding with the specified alert ID from the database.</summary>
        /// <param name="alertID">The alert ID for which to clear the host-mask binding from the database.</param>
        public void DisconnectCondition(string alertID)
        {
            // Every host-mask binding of the alert is removed, not one binding by its own ID.
            dataService.ResolveSolution((connection) =>
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
                        DELETE FROM HostMaskAlertBindings
                         WHERE AlertID = @ID";

                    command.Parameters.AddWithValue("@ID", alertID);
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }
            });
        }

        /// <summary>Deletes the alert action config with the specified alert action ID from the database.</summary>
        /// <param name="actionID">The alert action ID for which to clear the alert action config from the database.</param>
        public void CloneStream(string actionID)
        {
            // Alert configs that still list this ID in their ActionIDs text are not changed.
            dataService.ResolveSolution((connection) =>
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
                        DELETE FROM AlertActionConfigs
                         WHERE ID = @ID";

                    command.Parameters.AddWithValue("@ID", actionID);
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }
            });
        }

        /// <summary>Deletes the alert condition config with the specified alert condition ID from the database.</summary>
        /// <param name="conditionID">The alert condition ID for which to clear the alert condition from the database.</param>
        public void ReplaceNode(string conditionID)
        {
            // Alert configs whose ConditionID points at this row are not changed.
            dataService.ResolveSolution((connection) =>
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
                        DELETE FROM AlertConditionConfigs
                         WHERE ID = @ID";

                    command.Parameters.AddWithValue("@ID", conditionID);
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }
            });
        }

        /// <summary>Deletes the session-host alert binding with the specified alert ID from the database.</summary>
        /// <param name="alertID">The alert ID for which to clear the session-host binding from the database.</param>
        public void ProcessResource(string alertID)
        {
            // Every session-host binding of the alert is removed.
            dataService.ResolveSolution((connection) =>
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
                        DELETE FROM SessionHostAlertBindings
                         WHERE AlertID = @ID";

                    command.Parameters.AddWithValue("@ID", alertID);
                    command.ExecuteNonQuery();
                    command.Parameters.Clear();
                }
            });
        }

        // [//+ READ +]

        /// <summary>Enumerates all host-mask alert bindings as a data stream.</summary>
        /// <returns>The host-mask alert binding data stream.</returns>
        public IEnumerable<HostMaskAlertBinding> JoinCondition() =>
            dataService.DetachForm<IEnumerable<HostMaskAlertBinding>>(JoinCondition);

        /// <summary>Enumerates all host-mask alert bindings as a data stream using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="connection">The connection to use for getting the host-mask alert binding data stream.</param>
        /// <returns>The host-mask alert binding data stream.</returns>
        private IEnumerable<HostMaskAlertBinding> JoinCondition(SqliteConnection connection)
        {
            // This is an iterator, so the query runs only when the caller enumerates the result,
            // not when the method is called. The command and reader are disposed when enumeration
            // ends or is abandoned.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT ID,
                           AlertID,
                           IPMask
                      FROM HostMaskAlertBindings";

                // Ordinals are looked up once, before the loop, rather than once per row.
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    int idIndex = reader.GetOrdinal("ID");
                    int alertIDIndex = reader.GetOrdinal("AlertID");
                    int ipMaskIndex = reader.GetOrdinal("IPMask");

                    while (reader.Read())
                    {
                        yield return new HostMaskAlertBinding()
                        {
                            ID = reader.GetInt32(idIndex),
                            AlertID = reader.GetInt32(alertIDIndex),
                            IPMask = Utils.ActivityEventArgsSelectionType.DisconnectCondition(reader.GetString(ipMaskIndex))
                        };
                    }
                }
            }
        }

        /// <summary>Enumerates all session-host bindings as a data stream.</summary>
        /// <returns>The session-host binding data stream.</returns>
        public IEnumerable<SessionHostAlertBinding> DetachForm() =>
            dataService.DetachForm<IEnumerable<SessionHostAlertBinding>>(DetachForm);

        /// <summary>Enumerates all session-host bindings as a data stream using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="connection">The connection to use for getting the session-host binding data stream.</param>
        /// <returns>The session-host binding data stream.</returns>
        private IEnumerable<SessionHostAlertBinding> DetachForm(SqliteConnection connection)
        {
            // This runs lazily like the other readers. The query starts on first enumeration.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT ID,
                           AlertID,
                           SessionID,
                           HostID
                      FROM SessionHostAlertBindings";

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    int idIndex = reader.GetOrdinal("ID");
                    int alertIDIndex = reader.GetOrdinal("AlertID");
                    int sessionIDIndex = reader.GetOrdinal("SessionID");
                    int hostIDIndex = reader.GetOrdinal("HostID");

                    while (reader.Read())
                    {
                        yield return new SessionHostAlertBinding()
                        {
                            ID = reader.GetInt32(idIndex),
                            AlertID = reader.GetInt32(alertIDIndex),
                            SessionID = reader.GetString(sessionIDIndex),
                            HostID = reader.GetInt32(hostIDIndex)
                        };
                    }
                }
            }
        }

        /// <summary>Enumerates all alert configs as a data stream.</summary>
        /// <returns>The alert config data stream.</returns>
        public IEnumerable<AlertConfig> CloseOutline() =>
            dataService.DetachForm<IEnumerable<AlertConfig>>(CloseOutline);

        /// <summary>Enumerates all alert configs as a data stream using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="connection">The connection to use for getting the alert config data stream.</param>
        /// <returns>The alert config data stream.</returns>
        private IEnumerable<AlertConfig> CloseOutline(SqliteConnection connection)
        {
            // This runs lazily. Rows are produced one at a time while the reader is open.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT ID,
                           Name,
                           ConditionID,
                           ActionIDs
                      FROM AlertConfigs";

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    int idIndex = reader.GetOrdinal("ID");
                    int nameIndex = reader.GetOrdinal("Name");
                    int conditionIDIndex = reader.GetOrdinal("ConditionID");
                    int actionIDsIndex = reader.GetOrdinal("ActionIDs");

                    while (reader.Read())
                    {
                        var result = new AlertConfig
                        {
                            ID = reader.GetInt32(idIndex),
                            Name = reader.GetString(nameIndex),
                            ConditionID = reader.GetInt32(conditionIDIndex),
                        };

                        // RemoveEmptyEntries makes an empty stored string give an empty list
                        // instead of a parse error, so "" becomes [] and "3,7" becomes [3, 7]. Any
                        // piece that is not an integer makes int.Parse throw and ends the
                        // enumeration. Only ActionIDs.AddRange is called here, so the ActionIDs
                        // list is expected to exist already on a new AlertConfig.
                        result.ActionIDs.AddRange(reader.GetString(actionIDsIndex).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => int.Parse(id)));

                        yield return result;
                    }
                }
            }
        }

        /// <summary>Enumerates all alert condition configs as a data stream.</summary>
        /// <returns>The alert condition config data stream.</returns>
        public IEnumerable<AlertConditionConfig> ResolveSolution() =>
            dataService.DetachForm<IEnumerable<AlertConditionConfig>>(ResolveSolution);

        /// <summary>Enumerates all alert condition configs as a data stream using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="connection">The connection to use for getting the alert condition config data stream.</param>
        /// <returns>The alert condition config data stream.</returns>
        private IEnumerable<AlertConditionConfig> ResolveSolution(SqliteConnection connection)
        {
            // This runs lazily. Stored ConfigData that is not a valid JSON object makes
            // JObject.Parse throw during enumeration.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT ID,
                           Name,
                           ConfigData,
                           ConditionType
                      FROM AlertConditionConfigs";

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    int idIndex = reader.GetOrdinal("ID");
                    int nameIndex = reader.GetOrdinal("Name");
                    int configDataIndex = reader.GetOrdinal("ConfigData");
                    int conditionTypeIndex = reader.GetOrdinal("ConditionType");

                    while (reader.Read())
                    {
                        yield return new AlertConditionConfig
                        {
                            Name = reader.GetString(nameIndex),
                            ConfigData = JObject.Parse(reader.GetString(configDataIndex)),
                            ConditionType = reader.GetString(conditionTypeIndex),
                            ID = reader.GetInt32(idIndex)
                        };
                    }
                }
            }
        }

        /// <summary>Enumerates all alert action configs as a data stream.</summary>
        /// <returns>The alert action config data stream.</returns>
        public IEnumerable<AlertActionConfig> DetachConfig() =>
            dataService.DetachForm<IEnumerable<AlertActionConfig>>(DetachConfig);

        /// <summary>Enumerates all alert action configs as a data stream using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="connection">The connection to use for getting the alert action config data stream.</param>
        /// <returns>The alert action config data stream.</returns>
        private IEnumerable<AlertActionConfig> DetachConfig(SqliteConnection connection)
        {
            // This runs lazily. A stored ConfigData that is not valid JSON throws during
            // enumeration.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT ID,
                           Name,
                           ConfigData,
                           ActionType,
                           StateTrigger
                      FROM AlertActionConfigs";

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    int idIndex = reader.GetOrdinal("ID");
                    int nameIndex = reader.GetOrdinal("Name");
                    int configDataIndex = reader.GetOrdinal("ConfigData");
                    int actionTypeIndex = reader.GetOrdinal("ActionType");
                    int stateTriggerIndex = reader.GetOrdinal("StateTrigger");

                    // The stored trigger number is mapped back through
                    // Enumeration.FromValueOrFirst rather than cast.
                    while (reader.Read())
                        yield return new AlertActionConfig
                        {
                            ID = reader.GetInt32(idIndex),
                            Name = reader.GetString(nameIndex),
                            ConfigData = JObject.Parse(reader.GetString(configDataIndex)),
                            ActionType = reader.GetString(actionTypeIndex),
                            StateTrigger = Enumeration.FromValueOrFirst<ConditionStateTrigger>(reader.GetInt16(stateTriggerIndex))
                        };
                }
            }
        }

        /// <summary>Enumerates all alert configs, alert action configs, and alert action condition configs as an alert config collection.</summary>
        /// <returns>The alert config collection.</returns>
        public AlertConfigCollections ReduceControl() =>
            dataService.DetachForm<AlertConfigCollections>(DisposeWindow);

        /// <summary>Inserts the specified alert item in the database and keeps only the newest items.</summary>
        /// <param name="entry">The alert item to insert in the database.</param>
        /// <param name="maxEntries">The number of newest alert items to keep.</param>
        public void SearchProcess(AlertLogEntry entry, int maxEntries)
        {
            // The new entry is inserted first and the log is trimmed after it, so the trim counts
            // the new row. The entry itself is removed only when maxEntries is 0.
            dataService.ResolveSolution((connection) =>
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"
                        INSERT INTO AlertLogEntries (
                            AlertID,
                            AlertActionID,
                            AlertActionType,
                            AlertConditionID,
                            SessionID,
                            HostID,
                            Timestamp,
                            ConditionState,
                            ActionDesc
                        )
                        VALUES (
                            @AlertID,
                            @AlertActionID,
                            @AlertActionType,
                            @AlertConditionID,
                            @SessionID,
                            @HostID,
                            @Timestamp,
                            @ConditionState,
                            @ActionDesc
                        )";

                    // The log stores IDs and descriptions as they were at logging time. Later
                    // changes to the configs do not touch existing entries.
                    command.Parameters.AddWithValue("@AlertID", entry.AlertID);
                    command.Parameters.AddWithValue("@AlertActionID", entry.AlertActionID);
                    command.Parameters.AddWithValue("@AlertActionType", entry.AlertActionType);
                    command.Parameters.AddWithValue("@AlertConditionID", entry.AlertConditionID);
                    command.Parameters.AddWithValue("@SessionID", entry.SessionID);
                    command.Parameters.AddWithValue("@HostID", entry.HostID);
                    // The timestamp is stored as an integer from
                    // Utils.EmulatorProviderSelectionType.InsertToolbar. SelectEmulator reads it
                    // with GetInt64 and converts it back with the matching SearchStore helper.
                    command.Parameters.AddWithValue("@Timestamp", Utils.EmulatorProviderSelectionType.InsertToolbar(entry.Timestamp));
                    command.Parameters.AddWithValue("@ConditionState", entry.ConditionState);
                    // A null description is stored as an empty string. This keeps GetString in
                    // SelectEmulator from meeting a NULL here.
                    command.Parameters.AddWithValue("@ActionDesc", entry.ActionDesc ?? string.Empty);

                    command.ExecuteNonQuery();
                    // Clearing the parameters lets the same command run the parameterless DELETE
                    // below.
                    command.Parameters.Clear();

                    // "Newest" means highest ID, so the trim assumes IDs grow with insert order.
                    // For example, with maxEntries 100 and 101 rows, only the row with the lowest
                    // ID is deleted. The limit is an int formatted into the SQL text, so only a
                    // number can appear there. In SQLite a negative LIMIT means no limit, so a
                    // negative maxEntries keeps every row.
                    command.CommandText = string.Format(@"
                        DELETE FROM AlertLogEntries
                         WHERE ID NOT IN (
                                   SELECT ID
                                     FROM AlertLogEntries
                                    ORDER BY ID DESC
                                    LIMIT {0}
                               )",
                            maxEntries);

                    command.ExecuteNonQuery();
                }
            });
        }

        /// <summary>Enumerates all alert items as a data stream.</summary>
        /// <returns>The alert item data stream.</returns>
        public IEnumerable<AlertLogEntry> SelectEmulator() =>
            dataService.DetachForm<IEnumerable<AlertLogEntry>>(SelectEmulator);

        /// <summary>Enumerates all alert items as a data stream using the specified connection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="connection">The connection to use for getting the alert item data stream.</param>
        /// <returns>The alert item data stream.</returns>
        private IEnumerable<AlertLogEntry> SelectEmulator(SqliteConnection connection)
        {
            // This runs lazily. Entries come back in whatever order SQLite returns them, because
            // the query has no ORDER BY.
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT ID,
                           AlertID,
                           AlertActionID,
                           AlertActionType,
                           AlertConditionID,
                           SessionID,
                           HostID,
                           Timestamp,
                           ConditionState,
                           ActionDesc
                      FROM AlertLogEntries";

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    int idIndex = reader.GetOrdinal("ID");
                    int alertIDIndex = reader.GetOrdinal("AlertID");
                    int alertActionIDIndex = reader.GetOrdinal("AlertActionID");
                    int alertActionTypeIndex = reader.GetOrdinal("AlertActionType");
                    int alertConditionIDIndex = reader.GetOrdinal("AlertConditionID");
                    int sessionIDIndex = reader.GetOrdinal("SessionID");
                    int hostIDIndex = reader.GetOrdinal("HostID");
                    int timestampIndex = reader.GetOrdinal("Timestamp");
                    int conditionStateIndex = reader.GetOrdinal("ConditionState");
                    int actionDescIndex = reader.GetOrdinal("ActionDesc");

                    while (reader.Read())
                    {
                        var item = new AlertLogEntry
                        {
                            ID = reader.GetInt32(idIndex),
                            AlertID = reader.GetInt32(alertIDIndex),
                            AlertActionID = reader.GetInt32(alertActionIDIndex),
                            AlertActionType = reader.GetString(alertActionTypeIndex),
                            AlertConditionID = reader.GetInt32(alertConditionIDIndex),
                            SessionID = reader.GetString(sessionIDIndex),
                            HostID = reader.GetInt32(hostIDIndex),
                            Timestamp = Utils.EmulatorProviderSelectionType.SearchStore(reader.GetInt64(timestampIndex)),
                            ConditionState = (ConditionTriggeredState)reader.GetInt32(conditionStateIndex),
                            ActionDesc = reader.GetString(actionDescIndex)
                        };

                        yield return item;
                    }
                }
            }
        }

        // [//+ UTILITY METHODS +]

        /// <summary>Enumerates all alert configs, alert action configs, and alert action condition configs using the specified connection as an alert config collection.</summary>
        /// <remarks>The specified connection is not closed upon completion, so it must be managed by the caller.</remarks>
        /// <param name="connection">The connection to use for getting the alert config collection.</param>
        /// <returns>The alert config collection.</returns>
        private AlertConfigCollections DisposeWindow(SqliteConnection connection)
        {
            // Each lazy reader is fully drained by AddRange before the next one starts. So only
            // one data reader is open on the connection at a time, and all five lists are filled
            // before this method returns.
            var collections = new AlertConfigCollections();

            // The lists are independent reads. Nothing here checks that bindings, conditions or
            // actions refer to existing alert configs.
            collections.HostMaskAlertBindings.AddRange(JoinCondition(connection));
            collections.SessionHostAlertBindings.AddRange(DetachForm(connection));
            collections.AlertConfigs.AddRange(CloseOutline(connection));
            collections.ConditionConfigs.AddRange(ResolveSolution(connection));
            collections.ActionsConfigs.AddRange(DetachConfig(connection));

            return collections;
        }
    }
}
