using System.Collections.Generic;

namespace System.Compiler
{
  internal class LocalDeclarationGenerator : BaseRewritingVisitor
  {
    Decompiler _decompiler;
    /// <summary>
    /// One entry per recorded local, in order of first sighting; Local.Index holds a local's
    /// position here so VisitLocal can update its entry.
    /// </summary>
    List<LocalInfo> _locals = new List<LocalInfo>(24);
    /// <summary>
    /// For each type, the chosen base name and the last numeric suffix handed out; a null BaseName
    /// means locals of that type keep their names.
    /// </summary>
    Dictionary<TypeNode, VarNameForType> _localNames = new Dictionary<TypeNode, VarNameForType>(24);
    List<Block> _remainingBranchTargets;
    Block _currentBlock;
    /// <summary>
    /// Position of the statement being visited in _currentBlock; VisitLocal reads it to record a
    /// first use.
    /// </summary>
    int _iCurrentStatement;
    StatementList _oneStatementList;

    struct LocalInfo
    {
      internal Local Local;
      internal Statement FirstUsedIn;
    }

    struct VarNameForType
    {
      internal string BaseName;
      internal int LastIndex;
    }

    internal LocalDeclarationGenerator(Decompiler decompiler)
    {
      _decompiler = decompiler;
      // A reused one-element list whose single slot is overwritten with each inserted declaration.
      _oneStatementList = new StatementList(1);
      _oneStatementList.Add(null);
    }

    public override Method VisitMethod(Method method)
    {
      // Only the overload taking the branch targets may be used, since the walk depends on that
      // list.
      throw new InvalidOperationException();
    }

    internal void VisitMethod(Method method, List<Block> remainingBranchTargets)
    {
      _remainingBranchTargets = remainingBranchTargets;
      _currentBlock = null;
      _iCurrentStatement = -1;
      this.VisitBlock(method.Body);
      _currentBlock = null;
      _remainingBranchTargets = null;
      foreach (LocalInfo i in _locals)
        if (i.Local.GetType() != typeof(CapturedLocal))
          RenameLocal(i.Local);
      // The statement index is looked up again for each local, so declarations inserted earlier do
      // not spoil later positions.
      for (int i = _locals.Count - 1; i >= 0; i--)
      {
        LocalInfo localInfo = _locals[i];
        Local l = localInfo.Local;
        int indexFirstUsed = Utils.IndexOf(localInfo.FirstUsedIn, l.DeclaringBlock);
        if (localInfo.FirstUsedIn.NodeType == NodeType.AssignmentStatement)
        {
          AssignmentStatement stat;
          if ((stat = localInfo.FirstUsedIn as AssignmentStatement).Target == l)
          {
            // When the first use assigns the local, that assignment is replaced by a declaration
            // initialized with its source.
            l.DeclaringBlock.Statements[indexFirstUsed] = new LocalDeclarationsStatement(new LocalDeclaration(l.Name, stat.Source), l.Type);
            if (l.Type.NodeType == NodeType.Reference || l.Type.NodeType == NodeType.Pointer)
              method.IsUnsafe = true;
            continue;
          }
        }
        // Otherwise an uninitialized declaration goes directly before the first-using statement.
        _oneStatementList[0] = new LocalDeclarationsStatement(new LocalDeclaration(l.Name, null), l.Type);
        Utils.InsertStatements(l.DeclaringBlock.Statements, indexFirstUsed, _oneStatementList);
        if (l.Type.NodeType == NodeType.Reference || l.Type.NodeType == NodeType.Pointer)
          method.IsUnsafe = true;
      }
      // Cleared so the next method starts with fresh names and counters.
      _locals.Clear();
      _localNames.Clear();
    }

    private void RenameLocal(Local local)
    {
      TypeNode type = local.Type;
      VarNameForType varNameForType;
      if (!_localNames.TryGetValue(type, out varNameForType))
      {
        string prefix = null, suffix = null;
        string baseName = GetTypeBaseName(type, ref prefix, ref suffix);

        //Extract a word from the type name and use it as the variable name
        int endIndex = baseName.Length - 1;
        // Trailing digits are dropped, so Int32 yields Int and its locals become int1, int2 and so
        // on.
        while (endIndex > 0 && char.IsDigit(baseName[endIndex]))
          endIndex--;
        if (endIndex < baseName.Length - 1)
          baseName = baseName.Substring(0, endIndex + 1);
        int i = endIndex;
        string word = ExtractWordFromName(baseName, i);
        int lengthOfWord = word.Length;
        // Without a prefix the word is lowercased; a prefix keeps the word's capital, giving pInt
        // for a pointer to Int32.
        word = prefix != null ? prefix + word : word.ToLower();
        if (suffix != null) word += suffix;

        //If the derived variable name already exists, pick more words until we hit the beginning of the type name or get a unique name.
        bool tooManyCollisions = false;
        bool foundCollision;
        // Example: for StringBuilder the first word is Builder; if another type already owns
        // builder, endIndex moves back 7 to 5, the word before is String, and the result is
        // stringBuilder.
        do
        {
          foundCollision = false;
          foreach (VarNameForType m in _localNames.Values)
          {
            if (m.BaseName == word)
            {
              endIndex -= lengthOfWord;
              // Ran past the start of the type name: BaseName stays null and locals of this type
              // keep their names.
              if (endIndex < 0) { tooManyCollisions = true; break; }
              word = ExtractWordFromName(baseName, endIndex);
              lengthOfWord = word.Length;
              word = prefix != null ? prefix + word : word.ToLower();
              word = word + baseName.Substring(endIndex + 1, i - endIndex) + suffix;
              foundCollision = true;
              break;
            }
          }
        } while(foundCollision);
        if (!tooManyCollisions)
          varNameForType.BaseName = word;
        // Stored even when no name was found, so the search is not repeated for this type.
        _localNames[type] = varNameForType;
      }
      if (varNameForType.BaseName != null)
      {
        // Counters start at 1 for each type: builder1, builder2.
        varNameForType.LastIndex++;
        _localNames[type] = varNameForType;
        local.Name = new Identifier(varNameForType.BaseName + varNameForType.LastIndex.ToString());
      }
    }

    private static string GetTypeBaseName(TypeNode type, ref string prefix, ref string suffix)
    {
      type = TypeNode.StripModifiers(type);
      string result;
      switch (type.NodeType)
      {
        case NodeType.ArrayType:
          result = GetTypeBaseName((type as ArrayType).ElementType, ref prefix, ref suffix);
          // Arrays append Array after the element's suffix, so an array of Int32 gives intArray.
          suffix = suffix + "Array";
          break;
        case NodeType.Pointer:
          result = GetTypeBaseName((type as Pointer).ElementType, ref prefix, ref suffix);
          // Each pointer or reference level prepends its letter, so a pointer to a pointer gets
          // the prefix pp.
          prefix = "p" + prefix;
          break;
        case NodeType.Reference:
          result = GetTypeBaseName((type as Reference).ElementType, ref prefix, ref suffix);
          prefix = "r" + prefix;
          break;
        case NodeType.Property:
        default:
          {
            result = type.Name.Name;
            // Generic arity markers are cut off, so List`1 becomes List; a name starting with the
            // backtick is left whole.
            int endIndex = result.IndexOf('`');
            if (endIndex > 0 && endIndex < result.Length - 1 && char.IsDigit(result[endIndex + 1]))
              result = result.Substring(0, endIndex);
          }
          break;
      }
      return result;
    }

    private static string ExtractWordFromName(string name, int endIndex)
    {
      int upper = endIndex;
      // Non-letters at the end are skipped here and appended back to the word below.
      while (upper > 0 && !char.IsLetter(name[upper]))
        upper--;

      int lower;
      if (char.IsUpper(name[upper]))
      {
        lower = upper - 1;
        // A run of capitals such as IO is taken as one word.
        while (lower >= 0 && char.IsUpper(name[lower]))
          lower--;
        // A lone capital after a lowercase letter, as in FooB, is joined to the preceding word,
        // giving FooB rather than B.
        if (lower == upper - 1 && lower > 0)
          return ExtractWordFromName(name, lower) + name.Substring(lower + 1, endIndex - lower);
      }
      else
      {
        lower = upper - 1;
        // A lowercase run plus the capital before it forms the word, e.g. Builder in
        // StringBuilder.
        while (lower >= 0 && char.IsLower(name[lower]))
          lower--;
        if (lower >= 0 && char.IsUpper(name[lower]))
          lower--;
      }
      string word = name.Substring(lower + 1, upper - lower);
      if (upper < endIndex)
        word += name.Substring(upper + 1, endIndex - upper);
      return word;
    }

    public override Block VisitBlock(Block block)
    {
      if (block == null) return null;
      // Saved and restored at the end so the outer loop resumes with its own block and position
      // after nested visits.
      Block currentBlock = _currentBlock;
      int iCurrentStatement = _iCurrentStatement;
      _currentBlock = block;
      StatementList statements = block.Statements;
      this._iCurrentStatement = 0;
      for (; this._iCurrentStatement < statements.Count; this._iCurrentStatement++)
      {
        Statement s = statements[this._iCurrentStatement];
        if (s == null) continue;
        if (s.NodeType == NodeType.Block)
        {
          Block b = s as Block;
          if (_remainingBranchTargets == null || !_remainingBranchTargets.Contains(b))
          {
            // Blocks that are not branch targets are spliced into this block after the current
            // slot and the slot is nulled; the loop then visits the spliced statements as part of
            // this block.
            Utils.InsertStatements(statements, this._iCurrentStatement + 1, b.Statements);
            statements[this._iCurrentStatement] = null;
            continue;
          }
        }
        this.Visit(s);
      }
      _currentBlock = currentBlock;
      _iCurrentStatement = iCurrentStatement;
      return block;
    }

    public override Expression VisitLocal(Local local)
    {
      // Locals named ex are left alone: not recorded, renamed or declared.
      if (local.Name.Name == "ex") return local;
      if (local.DeclaringBlock == null)
      {
        // First sighting: the current block and statement become the declaring block and first
        // use.
        local.DeclaringBlock = _currentBlock;
        LocalInfo info;
        info.Local=local;
        info.FirstUsedIn=_currentBlock.Statements[_iCurrentStatement];
        local.Index = _locals.Count;
        _locals.Add(info);
        return local;
      }
      if (local.DeclaringBlock != _currentBlock)
      {
        // If the declaring block encloses the current one, the existing declaration already covers
        // this use.
        Block containingBlk = _currentBlock;
        do
        {
          containingBlk = _decompiler.ContainingBlock(containingBlk);
        } while (containingBlk != null && containingBlk != local.DeclaringBlock);
        if (containingBlk == null)
        {
          // Otherwise search outward from the current block for the nearest block that also
          // encloses the declaring block.
          Block b = _currentBlock;
          while (true)
          {
            containingBlk = local.DeclaringBlock;
            Block lastContainingBlk;
            do
            {
              lastContainingBlk = containingBlk;
              containingBlk = _decompiler.ContainingBlock(containingBlk);
            } while (containingBlk != null && containingBlk != b);
            if (containingBlk != null)
            {
              // The declaration moves into b, before the statement of b that holds the old
              // declaring block, or before that child block itself when its containing statement
              // is a block.
              Statement cs = _decompiler.ContainingStatement(lastContainingBlk);
              if (cs.NodeType == NodeType.Block)
                cs = lastContainingBlk;
              local.DeclaringBlock = b;
              LocalInfo info = _locals[local.Index];
              info.FirstUsedIn = cs;
              _locals[local.Index] = info;
              break;
            }
            b = _decompiler.ContainingBlock(b);
          }
        }
      }
      return local;
    }

  }
}
