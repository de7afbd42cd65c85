/*
 * Evaluates license expressions such as A|B&(C|-D) against an installed-license string and a table
 * of subscription versions, and rewrites such expressions. Text is parsed by CreateBinTree into a
 * tree of Node objects in which & binds tighter than |, and MakeFullName must then run to expand
 * leaves starting with '-' into full names before any leaf is tested or matched. Evaluation walks
 * the tree with IsInstalled, which turns the wildcards ?, @, # and -~ into a regular expression,
 * or with IsSubscriptionValid for model:version leaves. The rewriting methods instead replace
 * leaves with True or False through Substitute, fold them away with Simplify and print the tree
 * back to text with GetExpression.
 */
namespace SignalStudio
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;

	/// <summary>
	/// An instance holds one installed-license string and one subscription table so that Check can
	/// test many expressions against them; every other member is static.
	/// </summary>
	public class LicenseChecker
	{
		public string InstalledExternalLicenses { get; set; }

		/// <summary>
		/// Maps a model name to the highest subscription version found for it.
		/// </summary>
		public IDictionary<string, int> SubscriptionDictionary { get; private set; }

		public LicenseChecker(string installedExternalLicenses, IDictionary<string, int> installedSubscriptionDictionary)
		{
			InstalledExternalLicenses = installedExternalLicenses;
			SubscriptionDictionary = installedSubscriptionDictionary;
		}

		/// <summary>
		/// Builds the subscription table from the raw system license listing with
		/// ParseSubscription.
		/// </summary>
		public LicenseChecker(string installedExternalLicenses, string mxgSystemLicenseList)
		{
			InstalledExternalLicenses = installedExternalLicenses;
			SubscriptionDictionary = ParseSubscription(mxgSystemLicenseList);
		}

		public virtual bool Check(string enableOnlyLicenseExpression, string subscriptionBasedLicenseExpression)
		{
			return IsValid(InstalledExternalLicenses, SubscriptionDictionary, enableOnlyLicenseExpression, subscriptionBasedLicenseExpression);
		}

		/// <summary>
		/// Null or empty input gives an empty table; lines that do not yield four field boundaries,
		/// or whose version is not an integer, are skipped without error.
		/// </summary>
		public static IDictionary<string, int> ParseSubscription(string systemLicenseList)
		{
			var subscriptionDictionary = new Dictionary<string, int>();

			if (string.IsNullOrEmpty(systemLicenseList))
			{
				return subscriptionDictionary;
			}

			// commond regex:  ^[a-zA-Z\s\d]{32}\s{2}([a-zA-Z\s\d-]{32}\s)([\d]{4})\s*$
			// each record is 32 + 2 + 32 + 1 + 4 + \s

			var splitNewline = new [] { '\n' };

			var lines = systemLicenseList.Split(splitNewline);
			foreach (var line in lines)
			{
				var record = line.Trim(' ', '\n', '\r');
				if (record.Length == 0)
				{
					continue;
				}

				// Records the boundaries after the first four fields. Example: in "a  M1  b  2.5
				// c" they fall just before M1, b, 2.5 and c.
				var index = new int[4];
				int j = 0;
				for (int i = 0; i < record.Length; i++)
				{
					if (record[i] == ' ')
					{
						// A space followed by another space is not a boundary yet, so a run of
						// spaces counts once, at its last space.
						if (i + 1 < record.Length && record[i + 1] == ' ')
						{
							continue;
						}

						index[j] = i;
						j++;
					}

					if (j >= index.Length)
					{
						break;
					}
				}
				// The line was trimmed, so a fourth boundary exists only when the version field is
				// followed by a fifth field.
				if (j < 4)
				{
					continue;
				}
				// The second field is the model and the fourth is the version.
				var model = record.Substring(index[0] + 1, index[1] - index[0] - 1).Trim();
				var parts = record.Substring(index[2] + 1, index[3] - index[2] - 1).Trim().Split('.');
				// A dotted version keeps only its first two parts, joined: 2.5 becomes 25 and
				// 1.2.3 becomes 12.
				var version = parts.Length == 1 ? parts[0] : (parts[0] + parts[1]);
				try
				{
					int intVersion = int.Parse(version);
					int storedVersion;
					// When a model appears on several lines, the highest version wins.
					if (subscriptionDictionary.TryGetValue(model, out storedVersion))
					{
						if (intVersion > storedVersion)
						{
							subscriptionDictionary[model] = intVersion;
						}
					}
					else
					{
						subscriptionDictionary[model] = intVersion;
					}
				}
				catch
				{
					// int.Parse throws on a non-numeric or overflowing version; that line is
					// dropped instead.
					continue;
				}
			}

			return subscriptionDictionary;
		}

		/// <summary>
		/// True when either expression is satisfied. A null or empty enable-only expression counts
		/// as unsatisfied, while an empty subscription expression counts as satisfied and a null
		/// one does not, so passing "" for both returns true.
		/// </summary>
		public static bool IsValid(string installedExternalLicenses, IDictionary<string, int> installedSubscriptionDictionary, string enableOnlyLicenseExpression, string subscriptionBasedLicenseExpression)
		{
			bool validA;
			if (string.IsNullOrEmpty(enableOnlyLicenseExpression))
			{
				validA = false;
			}
			else
			{
				// Enable-only expressions may not hold model:version terms; a colon anywhere after
				// the first character throws.
				if (enableOnlyLicenseExpression.IndexOf(":") > 0)
				{
					throw new ArgumentOutOfRangeException("enableOnlyLicenseExpression");
				}

				var rootA = CreateBinTree(enableOnlyLicenseExpression, 0, enableOnlyLicenseExpression.Length - 1);
				MakeFullName(rootA, null);
				validA = DoEvaluate(installedExternalLicenses, rootA);
			}

			bool validB;
			if (subscriptionBasedLicenseExpression == null)
			{
				validB = false;
			}
			else if (subscriptionBasedLicenseExpression.Length == 0)
			{
				validB = true;
			}
			else
			{
				var rootB = CreateBinTree(subscriptionBasedLicenseExpression, 0, subscriptionBasedLicenseExpression.Length - 1);
				MakeFullName(rootB, null);
				validB = DoEvaluate(installedExternalLicenses, installedSubscriptionDictionary, rootB);
			}

			return validA ? true : validB;
		}

		/// <summary>
		/// Evaluates both children before combining them, so every leaf is tested and an exception
		/// from any leaf propagates even when one side already decides the result. A null tree is
		/// false, and any node other than &amp; or | is a leaf.
		/// </summary>
		internal static bool DoEvaluate(string installedExternalLicenses, LicenseChecker.Node root)
		{
			if (root == null)
			{
				return false;
			}

			if (root.Data != "|" && root.Data != "&")
			{
				return IsInstalled(installedExternalLicenses, root.Data);
			}
			else
			{
				var leftB = DoEvaluate(installedExternalLicenses, root.Left);
				var rightB = DoEvaluate(installedExternalLicenses, root.Right);
				if (root.Data == "|")
				{
					return leftB ? true : rightB;
				}
				else if (root.Data == "&")
				{
					return leftB ? rightB : false;
				}
			}

			return false;
		}

		/// <summary>
		/// Same walk as the overload above, but leaves go through IsSubscriptionValid so
		/// model:version terms are checked against the dictionary.
		/// </summary>
		internal static bool DoEvaluate(string installedExternalLicenses, IDictionary<string, int> subscriptionDictionary, LicenseChecker.Node root)
		{
			if (root == null)
			{
				return false;
			}

			if (root.Data != "|" && root.Data != "&")
			{
				return IsSubscriptionValid(installedExternalLicenses, subscriptionDictionary, root.Data);
			}
			else
			{
				var leftB = DoEvaluate(installedExternalLicenses, subscriptionDictionary, root.Left);
				var rightB = DoEvaluate(installedExternalLicenses, subscriptionDictionary, root.Right);
				if (root.Data == "|")
				{
					return leftB ? true : rightB;
				}
				else if (root.Data == "&")
				{
					return leftB ? rightB : false;
				}
			}

			return false;
		}

		/// <summary>
		/// Any unanchored match anywhere in the installed string counts. Characters other than the
		/// four wildcards reach Regex unchanged, so regex metacharacters in a name keep their regex
		/// meaning.
		/// </summary>
		public static bool IsInstalled(string installedExternalLicenses, string text)
		{
			if (text == null)
			{
				throw new ArgumentNullException("text");
			}

			// if contained as is, return immediately for performance:
			if (installedExternalLicenses.IndexOf(text) >= 0)
			{
				return true;
			}

			var regexPattern = text;

			// special case: 
			// for '?', should be '\w'
			// for '@', should be '\D'
			// for '#', should be '\d'
			if (text.IndexOf('?') >= 0)
			{
				regexPattern = regexPattern.Replace("?", "\\w");
			}

			if (text.IndexOf('@') >= 0)
			{
				regexPattern = regexPattern.Replace("@", "\\D");
			}

			if (text.IndexOf('#') >= 0)
			{
				regexPattern = regexPattern.Replace("#", "\\d");
			}

			// Example: M1-~ becomes the pattern M1-(\d|A), which matches M1-7 or M1-A.
			if (text.IndexOf("-~") >= 0)
			{
				regexPattern = regexPattern.Replace("-~", "-(\\d|A)");
			}

			// Example: M1-0## becomes M1-0\d\d and matches an installed M1-012.
			return Regex.IsMatch(installedExternalLicenses, regexPattern);
		}

		/// <summary>
		/// Empty text is satisfied. A model:version term passes only when the dictionary holds that
		/// model at that version or higher, e.g. M1:25 passes for a stored 25 or 30 and fails for
		/// 12 or for a missing model. Text without a colon falls back to IsInstalled.
		/// </summary>
		public static bool IsSubscriptionValid(string installedExternalLicenses, IDictionary<string, int> subscriptionDictionary, string text)
		{
			if (text == null)
			{
				throw new ArgumentNullException("text");
			}

			if (text.Length == 0)
			{
				return true;
			}

			var indexOfColon = text.IndexOf(":");
			// A colon at the start or the end leaves no model or no version.
			if (indexOfColon == 0 || indexOfColon == text.Length - 1)
			{
				throw new ArgumentOutOfRangeException("text");
			}

			if (indexOfColon > 0)
			{
				var model = text.Substring(0, indexOfColon);
				// int.Parse throws FormatException when the version part is not numeric.
				var version = int.Parse(text.Substring(indexOfColon + 1));

				int subscriptionVersion = -1;
				if (subscriptionDictionary.TryGetValue(model, out subscriptionVersion) && subscriptionVersion >= version)
				{
					return true;
				}
			}
			else
			{
				return IsInstalled(installedExternalLicenses, text);
			}

			return false;
		}

		/// <summary>
		/// Returns the index of operator.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <param name="begin">The begin position.</param>
		/// <param name="end">The end position.</param>
		/// <returns>
		/// the index of operator.
		/// </returns>
		public static int IndexOfOperator(string str, int begin, int end)
		{
			// Only operators at parenthesis depth 0 count. The result is the last top-level | if
			// there is one, otherwise the last top-level &, otherwise -1. Splitting there makes &
			// bind tighter and groups operators from left to right: A|B|C&D splits at the second
			// |, giving (A|B)|(C&D).
			int level = 0;
			int opIndex = -1;
			bool orFlag = false;

			level = 0;
			for (int i = begin; i <= end; i++)
			{
				if (str[i] == '(')
				{
					level++;                        //when we meet '(' increase 1
				}
				else if (str[i] == ')')
				{
					level--;                        //when we meet ')' decrease 1
				}

				if ((str[i] == '|') && (level == 0))
				{
					opIndex = i;                    //we also find '|'
					orFlag = true;
				}
				else if ((str[i] == '&') && (level == 0) && (!orFlag))
				{
					opIndex = i;                    //we can take the index of '&' only once. for example, A | B | C & D, we should take '|' before first '|'
				}
			}

			return opIndex;
		}

		/// <summary>
		/// Creates the bin tree.
		/// </summary>
		/// <param name="expression">The expression.</param>
		/// <param name="begin">The begin position.</param>
		/// <param name="end">The end position.</param>
		/// <returns>
		/// the bin tree.
		/// </returns>
		public static Node CreateBinTree(string expression, int begin, int end)
		{
			// Expects begin..end to span a non-empty operand.
			int level = 0;
			int opIndex = -1;
			Node root = new Node();
			bool paren = false;

			// Strips an outer pair of parentheses only when the '(' at begin closes at end. The
			// scan stops at end-1, so depth returning to 0 earlier means the two belong to
			// different groups, as in (A)|(B). Nested wrappers such as ((A|B)) lose one pair per
			// pass.
			while (expression[begin] == '(' && expression[end] == ')')
			{
				level = 0;
				paren = false;
				for (int i = begin; i <= end - 1; i++)
				{
					if (expression[i] == '(')
					{
						level++;                        //make sure '(' is paired
					}
					else if (expression[i] == ')')
					{
						level--;                        //similar to above
						if (level == 0)
						{
							paren = true;           //there is a pair '(' and ')' but not at the end, should break
							break;
						}
					}
				}

				if (paren)
				{
					break;
				}
				else
				{
					begin++;
					end--;
				}
			}

			opIndex = IndexOfOperator(expression, begin, end);     //get the operator's index

			if (opIndex == -1)
			{
				// A leaf gets no pairing check: all matching outer parentheses are removed, and
				// the remaining text, spaces included, becomes Data.
				while (expression[begin] == '(' && expression[end] == ')')
				{
					begin++;
					end--;
				}

				root.Data = expression.Substring(begin, end - begin + 1);   //when we can not find a '&' or '|', we create a single node
				root.Left = null;
				root.Right = null;
			}
			else
			{
				// Example: (A|B)&C has no wrapping pair and splits at &; its left side (A|B) is
				// then unwrapped and split at |.
				root.Data = expression[opIndex] + string.Empty;     //create a root
				root.Left = CreateBinTree(expression, begin, opIndex - 1);      //recursion to create left sub tree
				root.Right = CreateBinTree(expression, opIndex + 1, end);       //recursion to create right sub tree
			}

			return root;
		}

		/// <summary>
		/// Makes the full name.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <param name="modelNumber">The model number.</param>
		/// <returns>
		/// Full name of the model.
		/// </returns>
		public static string MakeFullName(Node node, string modelNumber)
		{
			// Walks the tree in order, carrying the model prefix of the last full name seen. A
			// leaf without a leading '-' sets the prefix to the text before its first '-', and a
			// leaf starting with '-' gets that prefix prepended, so M1-A|-B becomes M1-A|M1-B. A
			// '-' leaf seen before any prefix stays unchanged, and Data is changed in place.
			if (node != null)
			{
				// The prefix returned from the left subtree feeds this node and the right subtree.
				// The right subtree's own result is not passed back, so a prefix set there applies
				// only inside it.
				modelNumber = MakeFullName(node.Left, modelNumber) ?? modelNumber;
				if (node.Data != null && (node.Data != "|" && node.Data != "&"))
				{
					if (node.Data.StartsWith("-"))
					{
						if (modelNumber != null)
						{
							node.Data = modelNumber + node.Data;
						}
					}
					else
					{
						var nodeArray = node.Data.Split(new char[] { '-' });
						modelNumber = nodeArray[0];
					}
				}

				MakeFullName(node.Right, modelNumber);
			}

			return modelNumber;
		}

		/// <summary>
		/// Gets the expression.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <returns>
		/// the expression string
		/// </returns>
		public static string GetExpression(Node node)
		{
			// Rebuilds the text in order and without spaces. It adds parentheses only around an |
			// child of an & node, which is all that the precedence used by CreateBinTree needs.
			// Example: & over A|B and C prints (A|B)&C. A null node prints as empty.
			string expString = string.Empty;
			if (node == null)
			{
				return expString;
			}

			string strLeft = GetExpression(node.Left);
			bool bracketLeft = false;

			if (node.Left != null)
			{
				bracketLeft = (node.Data == "&") && (node.Left.Data == "|");
			}

			expString = bracketLeft ? expString + "(" + strLeft + ")" : expString + strLeft;

			expString = expString + node.Data;

			string strRight = GetExpression(node.Right);
			bool bracketRight = false;

			if (node.Right != null)
			{
				bracketRight = (node.Data == "&") && (node.Right.Data == "|");
			}

			expString = bracketRight ? expString + "(" + strRight + ")" : expString + strRight;

			return expString;
		}

		/// <summary>
		/// Preorders the specified root (root, left, right).
		/// </summary>
		/// <param name="root">The root.</param>
		public static void PreOrder(Node root)      //前序遍历
		{
			// Writes each node's Data to the console, followed by two spaces.
			if (root != null)
			{
				Console.Write(root.Data + "  ");
				PreOrder(root.Left);
				PreOrder(root.Right);
			}
		}

		/// <summary>
		/// In the order (left, root, right).
		/// </summary>
		/// <param name="root">The root.</param>
		public static void InOrder(Node root)       //中序遍历
		{
			if (root != null)
			{
				InOrder(root.Left);
				Console.Write(root.Data + "  ");
				InOrder(root.Right);
			}
		}

		/// <summary>
		/// In the order (left, root, right).
		/// </summary>
		/// <param name="root">The root.</param>
		public static void InOrder(LicenseChecker.Node root, Action<LicenseChecker.Node> action)
		{
			// Used by Find to visit leaves in their left-to-right text order.
			if (root != null)
			{
				InOrder(root.Left, action);
				action(root);
				InOrder(root.Right, action);
			}
		}

		/// <summary>
		/// Postorders the specified root.(left, right, root)
		/// </summary>
		/// <param name="root">The root.</param>
		public static void PostOrder(Node root)     //后序遍历
		{
			if (root != null)
			{
				PostOrder(root.Left);
				PostOrder(root.Right);
				Console.Write(root.Data + "  ");
			}
		}

		/// <summary>
		/// Substitutes the specified root.
		/// </summary>
		/// <param name="node">The root.</param>
		/// <param name="regexPattern">The regex pattern.</param>
		/// <param name="value">if set to <c>true</c> [value].</param>
		public static void Substitute(Node node, string regexPattern, bool value)
		{
			// Replaces each leaf whose Data matches the pattern with True or False as written by
			// bool.ToString, the same strings Simplify tests for. The pattern is unanchored unless
			// it says otherwise, and an invalid pattern makes Regex.IsMatch throw.
			if (node == null)
			{
				return;
			}

			if (node.Data != "&" && node.Data != "|")
			{
				var match = Regex.IsMatch(node.Data, regexPattern);
				if (match)
				{
					node.Data = value.ToString();
				}
			}
			else
			{
				Substitute(node.Left, regexPattern, value);
				Substitute(node.Right, regexPattern, value);
			}
		}

		/// <summary>
		/// Simplifies the specified node.
		/// </summary>
		/// <param name="node">The node.</param>
		public static void Simplify(Node node)
		{
			// Folds constants bottom-up: True&X and X&True become X, False&X becomes False, True|X
			// becomes True, and False|X becomes X. CopyFrom moves the chosen child into this node,
			// so parents see the folded result. Afterwards the tree is either a single True or
			// False leaf or holds no such leaf. Operator nodes must have both children.
			if (node == null)
			{
				return;
			}

			Simplify(node.Left);
			Simplify(node.Right);

			if (node.Data == "&")
			{
				if (node.Left.Data == Boolean.TrueString)
				{
					node.CopyFrom(node.Right);
					return;
				}
				else if (node.Left.Data == Boolean.FalseString)
				{
					node.CopyFrom(node.Left);
					return;
				}
				else if (node.Right.Data == Boolean.TrueString)
				{
					node.CopyFrom(node.Left);
					return;
				}
				else if (node.Right.Data == Boolean.FalseString)
				{
					node.CopyFrom(node.Right);
					return;
				}
			}
			else if (node.Data == "|")
			{
				if (node.Left.Data == Boolean.TrueString)
				{
					node.CopyFrom(node.Left);
					return;
				}
				else if (node.Left.Data == Boolean.FalseString)
				{
					node.CopyFrom(node.Right);
					return;
				}
				else if (node.Right.Data == Boolean.TrueString)
				{
					node.CopyFrom(node.Right);
					return;
				}
				else if (node.Right.Data == Boolean.FalseString)
				{
					node.CopyFrom(node.Left);
					return;
				}
			}
		}

		/// <summary>
		/// Returns the distinct expanded leaf names that match the pattern, in the order they first
		/// appear in the expression.
		/// </summary>
		public static IEnumerable<string> Find(string licenseExpression, string pattern)
		{
			var root = LicenseChecker.CreateBinTree(licenseExpression, 0, licenseExpression.Length - 1);
			LicenseChecker.MakeFullName(root, null);

			var nodeList = new List<string>();
			var regex = new Regex(pattern);

			LicenseChecker.InOrder(root, (current) =>
			{
				if (current.Data != null && current.Data != "&" && current.Data != "|")
				{
					if (regex.IsMatch(current.Data) && !nodeList.Contains(current.Data))
					{
						nodeList.Add(current.Data);
					}
				}
			});
			
			return nodeList;
		}

		/// <summary>
		/// Converts to MXG EMBC license.
		/// </summary>
		public static string ConvertToEmbc(string s)
		{
			// An expression that already has an EMBC leaf is returned unchanged.
			var embcs = LicenseChecker.Find(s, @"^N\d\d\d\dEMBC$").ToArray();
			if (embcs.Length > 0)
			{
				return s;
			}

			var b_trls = LicenseChecker.Find(s, @"^N\d\d\d\dB-TRL$").ToArray();
			// Nothing is rewritten unless one to three B-TRL leaves are present.
			if (b_trls.Length == 0 || b_trls.Length > 3)
			{
				return s;
			}

			// The result replaces the whole input. It starts with the fixed D## term and adds
			// terms built from each leaf's first five characters, the N and four digits. One leaf
			// N1234B-TRL adds |N1234EMBC-TRL|N1234EMBC|(N1234B-???&N1234EMIC); two leaves add
			// |N1234EMBC&N5678EMBC.
			var sb = new System.Text.StringBuilder();
			sb.Append("N7699A-D##");
			if (b_trls.Length == 1)
			{
				var baseModel = b_trls[0].Substring(0, 5);
				sb.AppendFormat("|{0}EMBC-TRL|{0}EMBC|({0}B-???&{0}EMIC)", baseModel);
			}
			else
			{
				sb.Append("|");
				for (int i = 0; i < b_trls.Length; i++)
				{
					if (i != 0)
					{
						sb.Append("&");
					}

					var baseModel = b_trls[i].Substring(0, 5);
					sb.AppendFormat("{0}EMBC", baseModel);
				}
			}
			return sb.ToString();
		}

		public static string Combine(string text1, string text2)
		{
			// If one side is empty, the other is returned as given, without parsing.
			if (string.IsNullOrEmpty(text1))
			{
				return text2;
			}

			if (string.IsNullOrEmpty(text2))
			{
				return text1;
			}

			// Each side is reduced by Parse; the two are then required together, and the fixed D##
			// term is offered as the alternative. If text1 reduces to True, the & collapses to the
			// reduced text2. If either side reduces to False, only the D## term remains.
			var node1 = Parse(text1);
			var node2 = Parse(text2);

			Node nodeEMBC = new Node()
			{
				Data = "N7699A-D##",
			};

			Node nodeAndOp = new Node()
			{
				Data = "&",
				Left = node1,
				Right = node2,
			};

			Node nodeOrOp = new Node()
			{
				Data = "|",
				Left = nodeEMBC,
				Right = nodeAndOp,
			};

			Simplify(nodeOrOp);

			var expression = GetExpression(nodeOrOp);

			return expression;
		}

		private static Node Parse(string text)
		{
			var root = CreateBinTree(text, 0, text.Length - 1);
			MakeFullName(root, null);

			// sub base U option to obtain EMIC
			Substitute(root, @"^N\d\d\d\dB-U\d\d$", true);

			// suppress R options
			Substitute(root, @"^N\d\d\d\dB-R..$", false);

			// suppress plain EDA license which starts with digits
			Substitute(root, @"^\d{3,4}", false);

			// suppress D##
			Substitute(root, @"^N7699A-D..", false);
			// Folding here lets a True from a U option, or a False from a suppressed term,
			// collapse the surrounding operators before Combine joins the trees.
			Simplify(root);
			return root;
		}

		#region code to parse license expressions

		/// <summary>
		/// Collects leaf Data in pre-order, duplicates included, skipping operator nodes and nodes
		/// that hold a bare parenthesis or quote.
		/// </summary>
		private static void GetLicenseNodes(Node node, ref List<string> nodes)
		{
			if (node.Data != null)
			{
				if (node.Data != "&" && node.Data != "(" && node.Data != ")" && node.Data != "\"" && node.Data != "|")
				{
					nodes.Add(node.Data);
				}
			}

			if (node.Left != null)
			{
				GetLicenseNodes(node.Left, ref nodes);
			}

			if (node.Right != null)
			{
				GetLicenseNodes(node.Right, ref nodes);
			}
		}

		/// <summary>
		/// This function evaluates an input license expression and substitutes specific placeholder characters based on the currently installed licenses.
		/// The return values indicates whether to add the characters: '?', '@', or '#'.  These mean placeholders for any word character, any non-numerical character and any numerical character respectivelly.
		/// </summary>
		public static string RemoveNotInstalledLicenseNodes(string featureText, string installedLicenses)
		{
			// An empty expression stays empty.
			if (featureText == string.Empty)
			{
				return string.Empty;
			}

			//make the root
			Node root = LicenseChecker.CreateBinTree(featureText, 0, featureText.Length - 1);
			LicenseChecker.MakeFullName(root, null);
			List<string> nodes = new List<string>();
			LicenseChecker.GetLicenseNodes(root, ref nodes);

			// First pass: each leaf is tested alone through IsValid, with an empty enable-only
			// part and an empty subscription table. For a plain name that means IsInstalled, and a
			// model:version term always fails. A failing leaf is turned to False.
			foreach (string item in nodes)
			{
				if (!LicenseChecker.IsValid(installedLicenses, new Dictionary<string, int>(), "", item))
				{
					// For a B-??? leaf the pattern is its first seven characters plus a literal
					// ???, so other leaves with that prefix and wildcard turn False too; the B-X??
					// case below keeps eight characters.
					if (Regex.IsMatch(item, @"^N\d\d\d\dB-\?{3}$"))
					{
						LicenseChecker.Substitute(root, item.Substring(0, 7) + @"\?{3}", false);
					}
					else if (Regex.IsMatch(item, @"^N\d\d\d\dB-.\?{2}"))
					{
						LicenseChecker.Substitute(root, item.Substring(0, 8) + @"\?{2}", false);
					}
					else if (Regex.IsMatch(item, "N7699A-D##"))
					{
						LicenseChecker.Substitute(root, @"N7699A-D##", false);
					}
					else
					{
						// In a leaf containing a wildcard character, '?' is escaped so that Regex
						// matches it literally. A pattern that still fails to compile is ignored
						// here, as it is in the plain case below.
						if (item.IndexOfAny(charArray) >= 0)
						{
							string itemR = item;
							if (item.IndexOf('?') >= 0)
							{
								itemR = itemR.Replace("?", @"\?");
							}

							try
							{
								LicenseChecker.Substitute(root, itemR, false);
							}
							catch
							{
							}
						}
						else
						{
							try
							{
								// A plain name is used as an unanchored regex, so it also turns
								// False any leaf that contains a match for it.
								LicenseChecker.Substitute(root, item, false);
							}
							catch
							{ }
						}
					}
				}
			}
			// After folding, the tree is either a single constant or free of constants.
			LicenseChecker.Simplify(root);
			if (LicenseChecker.GetExpression(root).Contains("N7699A-D##"))
			{
				nodes.Clear();
				LicenseChecker.GetLicenseNodes(root, ref nodes);
				foreach (string item in nodes)
				{
					// Second pass, run only when the fixed D## term survived: the remaining leaves
					// are rechecked against a fixed one-license string instead of the real
					// installed list, and those it does not satisfy turn False.
					if (!LicenseChecker.IsValid("N7699A-D24", new Dictionary<string, int>(), "", item))
					{
						if (Regex.IsMatch(item, @"^N\d\d\d\dB-\?{3}$"))
						{
							LicenseChecker.Substitute(root, item.Substring(0, 7) + @"\?{3}", false);
						}
						else if (Regex.IsMatch(item, @"^N\d\d\d\dB-.\?{2}"))
						{
							LicenseChecker.Substitute(root, item.Substring(0, 8) + @"\?{2}", false);
						}
						else
						{
							try
							{
								LicenseChecker.Substitute(root, item, false);
							}
							catch
							{ }
						}
					}
				}
				LicenseChecker.Simplify(root);
			}
			else
			{
				// Otherwise, for each EMBC leaf, other leaves sharing its five-character prefix
				// turn False, except those ending in EMBC or EMBC-TRL.
				nodes.Clear();
				LicenseChecker.GetLicenseNodes(root, ref nodes);
				List<string> embcs = new List<string>();
				foreach (string item in nodes)
				{
					if (item.EndsWith("EMBC"))
					{
						embcs.Add(item.Substring(0, 5));
					}
				}
				foreach (string item in embcs)
				{
					foreach (string nItem in nodes)
					{
						// The prefix is used as a regex anchored at the start.
						if (Regex.IsMatch(nItem, "EMBC$") == false && Regex.IsMatch(nItem, "EMBC-TRL$") == false && Regex.IsMatch(nItem, "^" + item))
						{
							if (Regex.IsMatch(nItem, @"^N\d\d\d\dB-\?{3}$"))
							{
								LicenseChecker.Substitute(root, nItem.Substring(0, 7) + @"\?{3}", false);
							}
							else if (Regex.IsMatch(nItem, @"^N\d\d\d\dB-.\?{2}"))
							{
								LicenseChecker.Substitute(root, nItem.Substring(0, 8) + @"\?{2}", false);
							}
							else
							{
								try
								{
									LicenseChecker.Substitute(root, nItem, false);
								}
								catch
								{ }
							}
						}
					}
				}
				LicenseChecker.Simplify(root);
			}
			string returnString = LicenseChecker.GetExpression(root);
			// A fully False result is reported as the fixed D## term, and a fully True one as an
			// empty string, which IsValid treats as a satisfied subscription expression.
			if (returnString.Equals("false", StringComparison.OrdinalIgnoreCase))
			{
				returnString = "N7699A-D##";
			}

			if (returnString.Equals("true", StringComparison.OrdinalIgnoreCase))
			{
				returnString = "";
			}

			return returnString;
		}

		/// <summary>
		/// The wildcard characters that IsInstalled expands; in the first pass, leaves holding any
		/// of them take the escaped path.
		/// </summary>
		private static char[] charArray = "?@#~".ToCharArray();

		#endregion

		/// <summary>
		/// An operator node has Data &amp; or | and both children; a leaf holds a license term, or
		/// True or False, and has null children.
		/// </summary>
		public class Node
		{
			public Node Left { get; set; }

			public Node Right { get; set; }

			public string Data { get; set; }

			/// <summary>
			/// Copies the three references, so this node then shares the other node's children. A
			/// null argument leaves the node unchanged.
			/// </summary>
			public void CopyFrom(Node node)
			{
				if (node == null)
				{
					return;
				}

				Data = node.Data;
				Left = node.Left;
				Right = node.Right;
			}
		}
	}
}
