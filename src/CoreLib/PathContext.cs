/*
 * Holds a fixed set of PluginConverter values, built once when the type is first used, and picks
 * between pairs of them by a ToolbarProvider argument. Each selector method and factory compares
 * its argument only with ToolbarProvider.previousAddress: that value takes one branch, and every
 * other value takes the other. The three nested classes group related converters so a caller can
 * get a matching set in one call; SearchStore, ReduceControl and SearchProcess fill them. All the
 * shared fields are static readonly, so nothing changes after initialization.
 */
using AngleSharp.Dom;
using CoreLib;
using MetaUI;
using Newtonsoft.Json;
using NGraphics;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net.Sockets;

namespace CoreLib
{
    public class PathContext
    {
        /// <summary>
        /// Five-converter bundle filled by SearchStore. Its private fields shadow the outer static
        /// fields of the same names, so inside this class those names refer to the instance fields.
        /// </summary>
        public class PluginToken
        {
            private PluginConverter reasonEnabled;

            private PluginConverter previousAddress;

            private PluginConverter dataMap;

            private PluginConverter categoryEnabled;

            private PluginConverter lockCache;

            public PluginConverter Circle
            {
                get
                {
                    return reasonEnabled;
                }
                set
                {
                    reasonEnabled = value;
                }
            }

            public PluginConverter Cross
            {
                get
                {
                    return previousAddress;
                }
                set
                {
                    previousAddress = value;
                }
            }

            public PluginConverter PacketLoss
            {
                get
                {
                    return dataMap;
                }
                set
                {
                    dataMap = value;
                }
            }

            public PluginConverter PacketLossBorder
            {
                get
                {
                    return categoryEnabled;
                }
                set
                {
                    categoryEnabled = value;
                }
            }

            public PluginConverter MinAndMaxBar
            {
                get
                {
                    return lockCache;
                }
                set
                {
                    lockCache = value;
                }
            }
        }

        /// <summary>
        /// Three-converter bundle filled by ReduceControl. It is a plain holder with no checks, so
        /// properties a caller leaves unset keep their default value.
        /// </summary>
        public class TextFileStack
        {
            private PluginConverter reasonEnabled;

            private PluginConverter previousAddress;

            private PluginConverter dataMap;

            public PluginConverter Background
            {
                get
                {
                    return reasonEnabled;
                }
                set
                {
                    reasonEnabled = value;
                }
            }

            public PluginConverter Line
            {
                get
                {
                    return previousAddress;
                }
                set
                {
                    previousAddress = value;
                }
            }

            public PluginConverter TargetLine
            {
                get
                {
                    return dataMap;
                }
                set
                {
                    dataMap = value;
                }
            }
        }

        /// <summary>
        /// Four-converter bundle filled by SearchProcess. Unlike the other two holders it exposes
        /// public fields rather than properties. Its field names repeat the outer static names,
        /// which is why SearchProcess writes them through the instance.
        /// </summary>
        public class ToolboxSet
        {
            public PluginConverter reasonEnabled;

            public PluginConverter previousAddress;

            public PluginConverter dataMap;

            public PluginConverter categoryEnabled;
        }

        /// <summary>
        /// Static initializers run once, in the order written, when the type is first used.
        /// CloseOutline fields take an entry that EditorOptions.RegisterCommand resolves from the
        /// given number.
        /// </summary>
        public static readonly PluginConverter reasonEnabled = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77206));

        public static readonly PluginConverter previousAddress = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77219));

        /// <summary>
        /// DetachForm is called either with four float arguments or with three byte-cast arguments.
        /// The casts choose the byte overload, so removing them could change which overload is
        /// bound.
        /// </summary>
        public static readonly PluginConverter parentOutput = PluginConverter.DetachForm(1f, 0f, 0f, 0.8f);

        public static readonly PluginConverter pathCollection = PluginConverter.DetachForm(0f, 0f, 1f, 0.8f);

        public static readonly PluginConverter lineCollection = PluginConverter.DetachForm((byte)0, (byte)172, (byte)218);

        public static readonly PluginConverter variableAvailable = PluginConverter.DetachForm(0.2f, 0.2f, 0.2f, 0.8f);

        public static readonly PluginConverter queryCache = PluginConverter.DetachForm(0.8f, 0.8f, 0.8f, 0.8f);

        public static readonly PluginConverter dataMap = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77232));

        public static readonly PluginConverter categoryEnabled = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77245));

        public static readonly PluginConverter versionList = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77401));

        public static readonly PluginConverter reasonAvailable = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77414));

        /// <summary>
        /// Every ResolveSolution call in this class passes 0f for the first two arguments and
        /// varies only the last two.
        /// </summary>
        public static readonly PluginConverter firstQuery = PluginConverter.ResolveSolution(0f, 0f, 0.96f, 1f);

        /// <summary>
        /// Taken from the PluginConverter.RegisterCommand member rather than built from arguments;
        /// rootPropStore below does the same with ShowIcon.
        /// </summary>
        public static readonly PluginConverter childAddress = PluginConverter.RegisterCommand;

        public static readonly PluginConverter handlerCount = PluginConverter.DetachForm((byte)112, (byte)112, (byte)117);

        public static readonly PluginConverter lockCache = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77258));

        public static readonly PluginConverter queryCollection = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77271));

        public static readonly PluginConverter currentGenerator = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77284));

        public static readonly PluginConverter lastUserData = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77297));

        public static readonly PluginConverter optionsSet = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77310));

        public static readonly PluginConverter parentContainer = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77323));

        public static readonly PluginConverter nextManager = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77336));

        public static readonly PluginConverter colorCollection = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77349));

        public static readonly PluginConverter dataToken = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77362));

        public static readonly PluginConverter lineEnabled = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77375));

        public static readonly PluginConverter nameAvailable = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77388));

        public static readonly PluginConverter userDataToken = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77427));

        public static readonly PluginConverter keywordsID = PluginConverter.ResolveSolution(0f, 0f, 0.75f, 1f);

        public static readonly PluginConverter firstTimer = PluginConverter.DetachForm((byte)110, (byte)0, (byte)1);

        public static readonly PluginConverter nextNode = PluginConverter.ResolveSolution(0f, 0f, 0.03f, 0.08f);

        public static readonly PluginConverter activeLog = PluginConverter.ResolveSolution(0f, 0f, 0.03f, 0.4f);

        public static readonly PluginConverter firstContainer = PluginConverter.ResolveSolution(0f, 0f, 0.03f, 0.21f);

        public static readonly PluginConverter currentUserData = PluginConverter.ResolveSolution(0f, 0f, 0.03f, 0.35f);

        public static readonly PluginConverter containerEnabled = PluginConverter.ResolveSolution(0f, 0f, 0.7f, 0.6f);

        public static readonly PluginConverter activeWrapper = PluginConverter.ResolveSolution(0f, 0f, 0.7f, 0.35f);

        public static readonly PluginConverter rootPropStore = PluginConverter.ShowIcon;

        public static readonly PluginConverter queryToken = PluginConverter.DetachForm(0f, 0f, 0f, 0.6f);

        public static readonly PluginConverter previousCancel = PluginConverter.ResolveSolution(0f, 0f, 0.1f, 1f);

        public static readonly PluginConverter idSet = PluginConverter.ResolveSolution(0f, 0f, 1f, 1f);

        public static readonly PluginConverter dataID = PluginConverter.ResolveSolution(0f, 0f, 0.25f, 1f);

        /// <summary>
        /// childId, childCancel, categoryMap and timerPosition are all copied from dataID, so they
        /// must stay below it. If moved above, they would read dataID before its initializer ran
        /// and get its default value.
        /// </summary>
        public static readonly PluginConverter childId = dataID;

        public static readonly PluginConverter childCancel = dataID;

        public static readonly PluginConverter categoryMap = dataID;

        public static readonly PluginConverter timerPosition = dataID;

        public static readonly PluginConverter propStorePosition = PluginConverter.DetachForm((byte)195, (byte)0, (byte)0);

        /// <summary>
        /// Built with the same three arguments as propStorePosition, but through a separate call.
        /// </summary>
        public static readonly PluginConverter variableLength = PluginConverter.DetachForm((byte)195, (byte)0, (byte)0);

        public static readonly PluginConverter activeSession = PluginConverter.ResolveSolution(0f, 0f, 0.35f, 1f);

        public static readonly PluginConverter childFont = PluginConverter.ResolveSolution(0f, 0f, 0.65f, 1f);

        /// <summary>
        /// Unlike the other CloseOutline calls, this one passes a second argument, 0.3f, along with
        /// the looked-up entry.
        /// </summary>
        public static readonly PluginConverter captionPosition = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(1929), 0.3f);

        public static readonly PluginConverter variableEnabled = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77440));

        public static readonly PluginConverter lastContainer = PluginConverter.ResolveSolution(0f, 0f, 0.1f, 0.08f);

        public static readonly PluginConverter previousQuery = PluginConverter.ResolveSolution(0f, 0f, 0.9f, 0.16f);

        public static readonly PluginConverter nextVersion = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77453));

        /// <summary>
        /// Uses the same lookup number as lockCache, 77258, so both are built from the same entry.
        /// </summary>
        public static readonly PluginConverter nameInstance = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77258));

        public static readonly PluginConverter firstUri = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77466));

        public static readonly PluginConverter keywordsList = PluginConverter.DetachForm((byte)163, (byte)172, (byte)160);

        public static readonly PluginConverter messageInstance = PluginConverter.DetachForm(1f, 1f, 1f, 0.75f);

        public static readonly PluginConverter generatorDisposed = PluginConverter.DetachForm((byte)50, (byte)50, (byte)50);

        public static readonly PluginConverter handlerLength = PluginConverter.DetachForm((byte)254, (byte)210, (byte)206);

        public static readonly PluginConverter keywordsPosition = PluginConverter.DetachForm((byte)86, (byte)46, (byte)45);

        public static readonly PluginConverter userDataID = PluginConverter.DetachForm((byte)255, (byte)236, (byte)207);

        public static readonly PluginConverter propStoreInitialized = PluginConverter.DetachForm((byte)95, (byte)80, (byte)33);

        public static readonly PluginConverter activeWindow = PluginConverter.DetachForm((byte)224, (byte)240, (byte)215);

        public static readonly PluginConverter versionInitialized = PluginConverter.DetachForm((byte)46, (byte)77, (byte)41);

        /// <summary>
        /// Returns previousAddress when the argument is ToolbarProvider.previousAddress and
        /// reasonEnabled for any other value. The selectors below follow the same two-way pattern
        /// with their own pairs.
        /// </summary>
        public static PluginConverter RegisterCommand(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return previousAddress;
            }
            // Qualified with the class name because the parameter named reasonEnabled hides the
            // static field here.
            return PathContext.reasonEnabled;
        }

        /// <summary>
        /// previousAddress gives categoryEnabled; any other value gives dataMap.
        /// </summary>
        public static PluginConverter IncreaseConnection(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return categoryEnabled;
            }
            return dataMap;
        }

        /// <summary>
        /// previousAddress gives queryCollection; any other value gives lockCache, whose lookup
        /// number nameInstance also uses.
        /// </summary>
        public static PluginConverter QuoteForm(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return queryCollection;
            }
            return lockCache;
        }

        /// <summary>
        /// Shares its previousAddress branch with RegisterCommand, so both return the same
        /// converter in that case. They differ only on the other branch: currentGenerator here,
        /// reasonEnabled there.
        /// </summary>
        public static PluginConverter ShowIcon(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return previousAddress;
            }
            return currentGenerator;
        }

        /// <summary>
        /// Shares categoryEnabled with IncreaseConnection for the previousAddress case; every other
        /// value gets lastUserData instead of dataMap.
        /// </summary>
        public static PluginConverter InsertToolbar(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return categoryEnabled;
            }
            return lastUserData;
        }

        /// <summary>
        /// Builds a new PluginToken on each call. For example, with ToolbarProvider.previousAddress
        /// the properties from Circle to MinAndMaxBar are parentOutput, lineCollection, dataToken,
        /// nameAvailable and queryCache. With any other value they are parentOutput,
        /// pathCollection, colorCollection, lineEnabled and variableAvailable. Circle is
        /// parentOutput either way.
        /// </summary>
        public static PluginToken SearchStore(ToolbarProvider reasonEnabled)
        {
            return new PluginToken
            {
                Circle = parentOutput,
                Cross = ((reasonEnabled == ToolbarProvider.previousAddress) ? lineCollection : pathCollection),
                PacketLoss = ((reasonEnabled == ToolbarProvider.previousAddress) ? dataToken : colorCollection),
                PacketLossBorder = ((reasonEnabled == ToolbarProvider.previousAddress) ? nameAvailable : lineEnabled),
                MinAndMaxBar = ((reasonEnabled == ToolbarProvider.previousAddress) ? queryCache : variableAvailable)
            };
        }

        /// <summary>
        /// previousAddress gives queryToken, which DetachForm builds, while other values give
        /// containerEnabled, which ResolveSolution builds, so the two branches come from different
        /// factories.
        /// </summary>
        public static PluginConverter SaveFunction(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return queryToken;
            }
            return containerEnabled;
        }

        /// <summary>
        /// previousAddress gives keywordsID; other values give userDataToken, which is built from a
        /// lookup entry.
        /// </summary>
        public static PluginConverter DisconnectCondition(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return keywordsID;
            }
            return userDataToken;
        }

        /// <summary>
        /// Returns activeLog for previousAddress and nextNode otherwise; ProcessResource and
        /// ReplaceNode use the same split with their own pairs.
        /// </summary>
        public static PluginConverter CloneStream(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return activeLog;
            }
            return nextNode;
        }

        public static PluginConverter ProcessResource(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return currentUserData;
            }
            return firstContainer;
        }

        public static PluginConverter ReplaceNode(ToolbarProvider reasonEnabled)
        {
            if (reasonEnabled == ToolbarProvider.previousAddress)
            {
                return previousQuery;
            }
            return lastContainer;
        }

        /// <summary>
        /// Returns a new TextFileStack on each call. previousAddress gives generatorDisposed,
        /// nameInstance and keywordsList; any other value gives messageInstance, nextVersion and
        /// firstUri.
        /// </summary>
        public static TextFileStack ReduceControl(ToolbarProvider reasonEnabled)
        {
            return new TextFileStack
            {
                Background = ((reasonEnabled == ToolbarProvider.previousAddress) ? generatorDisposed : messageInstance),
                Line = ((reasonEnabled == ToolbarProvider.previousAddress) ? nameInstance : nextVersion),
                TargetLine = ((reasonEnabled == ToolbarProvider.previousAddress) ? keywordsList : firstUri)
            };
        }

        /// <summary>
        /// Fills the holder's public fields one at a time. The left sides go through toolboxSet to
        /// reach its instance fields, while the bare names on the right are PathContext's static
        /// converters. previousAddress yields versionInitialized, propStoreInitialized,
        /// keywordsPosition and idSet; other values yield activeWindow, userDataID, handlerLength
        /// and previousCancel.
        /// </summary>
        public static ToolboxSet SearchProcess(ToolbarProvider reasonEnabled)
        {
            ToolboxSet toolboxSet = new ToolboxSet();
            toolboxSet.reasonEnabled = ((reasonEnabled == ToolbarProvider.previousAddress) ? versionInitialized : activeWindow);
            toolboxSet.previousAddress = ((reasonEnabled == ToolbarProvider.previousAddress) ? propStoreInitialized : userDataID);
            toolboxSet.dataMap = ((reasonEnabled == ToolbarProvider.previousAddress) ? keywordsPosition : handlerLength);
            toolboxSet.categoryEnabled = ((reasonEnabled == ToolbarProvider.previousAddress) ? idSet : previousCancel);
            return toolboxSet;
        }
    }
}
