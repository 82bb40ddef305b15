// Stands in for CCI's StandardVisitor and BaseRewritingVisitor (System.Compiler): a traversal of modules, types,
// methods, statements and expressions with one virtual Visit* method per node kind. As in CCI, each child is
// replaced by what its Visit* method returns, so an override can rewrite the tree by returning another node.
namespace System.Compiler {
  using System;

  public class StandardVisitor {
    public StandardVisitor() {
    }

    /// <summary>Dispatches to the Visit* method of the node's kind and returns its result.</summary>
    public virtual Node Visit(Node node) {
      if (node == null) return null;
      Statement statement = node as Statement;
      if (statement != null) return this.VisitStatement(statement);
      Expression expression = node as Expression;
      if (expression != null) return this.VisitExpressionNode(expression);
      Method method = node as Method;
      if (method != null) return this.VisitMethod(method);
      TypeNode type = node as TypeNode;
      if (type != null) return this.VisitTypeNode(type);
      Field field = node as Field;
      if (field != null) return this.VisitField(field);
      Property property = node as Property;
      if (property != null) return this.VisitProperty(property);
      Event e = node as Event;
      if (e != null) return this.VisitEvent(e);
      Module module = node as Module;
      if (module != null) return this.VisitModule(module);
      LocalDeclaration declaration = node as LocalDeclaration;
      if (declaration != null) return this.VisitLocalDeclaration(declaration);
      return node;
    }

    private Statement VisitStatement(Statement statement) {
      switch (statement.NodeType) {
        case NodeType.Block: return this.VisitBlock((Block)statement);
        case NodeType.AssignmentStatement: return this.VisitAssignmentStatement((AssignmentStatement)statement);
        case NodeType.LocalDeclarationsStatement: return this.VisitLocalDeclarationsStatement((LocalDeclarationsStatement)statement);
      }
      if (statement is Return) return this.VisitReturn((Return)statement);
      if (statement is ExpressionStatement) return this.VisitExpressionStatement((ExpressionStatement)statement);
      if (statement is Block) return this.VisitBlock((Block)statement);
      if (statement is AssignmentStatement) return this.VisitAssignmentStatement((AssignmentStatement)statement);
      if (statement is Branch) return this.VisitBranch((Branch)statement);
      if (statement is SwitchInstruction) return this.VisitSwitchInstruction((SwitchInstruction)statement);
      if (statement is Throw) return this.VisitThrow((Throw)statement);
      if (statement is EndFinally) return this.VisitEndFinally((EndFinally)statement);
      if (statement is EndFilter) return this.VisitEndFilter((EndFilter)statement);
      if (statement is If) return this.VisitIf((If)statement);
      if (statement is While) return this.VisitWhile((While)statement);
      if (statement is DoWhile) return this.VisitDoWhile((DoWhile)statement);
      if (statement is For) return this.VisitFor((For)statement);
      if (statement is Try) return this.VisitTry((Try)statement);
      if (statement is Catch) return this.VisitCatch((Catch)statement);
      if (statement is Filter) return this.VisitFilter((Filter)statement);
      if (statement is Finally) return this.VisitFinally((Finally)statement);
      if (statement is FaultHandler) return this.VisitFaultHandler((FaultHandler)statement);
      if (statement is LocalDeclarationsStatement) return this.VisitLocalDeclarationsStatement((LocalDeclarationsStatement)statement);
      return statement;
    }

    private Expression VisitExpressionNode(Expression expression) {
      if (expression is MethodCall) return this.VisitMethodCall((MethodCall)expression);
      if (expression is MemberBinding) return this.VisitMemberBinding((MemberBinding)expression);
      if (expression is Local) return this.VisitLocal((Local)expression);
      if (expression is This) return this.VisitThis((This)expression);
      if (expression is Parameter) return this.VisitParameter((Parameter)expression);
      if (expression is Literal) return this.VisitLiteral((Literal)expression);
      if (expression is BinaryExpression) return this.VisitBinaryExpression((BinaryExpression)expression);
      if (expression is UnaryExpression) return this.VisitUnaryExpression((UnaryExpression)expression);
      if (expression is Construct) return this.VisitConstruct((Construct)expression);
      if (expression is ConstructArray) return this.VisitConstructArray((ConstructArray)expression);
      if (expression is TernaryExpression) return this.VisitTernaryExpression((TernaryExpression)expression);
      if (expression is AddressDereference) return this.VisitAddressDereference((AddressDereference)expression);
      if (expression is Indexer) return this.VisitIndexer((Indexer)expression);
      if (expression is AssignmentExpression) return this.VisitAssignmentExpression((AssignmentExpression)expression);
      if (expression is PostfixExpression) return this.VisitPostfixExpression((PostfixExpression)expression);
      if (expression is PrefixExpression) return this.VisitPrefixExpression((PrefixExpression)expression);
      if (expression is NamedArgument) return this.VisitNamedArgument((NamedArgument)expression);
      if (expression is AnonymousNestedFunction) return this.VisitAnonymousNestedFunction((AnonymousNestedFunction)expression);
      if (expression is Identifier) return this.VisitIdentifier((Identifier)expression);
      // Pop, Dup and other bare expressions are leaves
      return expression;
    }

    /// <summary>Visits any expression (the one entry point every child expression goes through).</summary>
    public virtual Expression VisitExpression(Expression expression) {
      if (expression == null) return null;
      return (Expression)this.Visit(expression);
    }

    public virtual ExpressionList VisitExpressionList(ExpressionList expressions) {
      if (expressions == null) return null;
      for (int i = 0; i < expressions.Count; i++) expressions[i] = this.VisitExpression(expressions[i]);
      return expressions;
    }

    public virtual StatementList VisitStatementList(StatementList statements) {
      if (statements == null) return null;
      for (int i = 0; i < statements.Count; i++) statements[i] = (Statement)this.Visit(statements[i]);
      return statements;
    }

    #region Members

    public virtual Module VisitModule(Module module) {
      if (module == null) return null;
      TypeNodeList types = module.Types;
      for (int i = 0; i < types.Count; i++) this.Visit(types[i]);
      return module;
    }

    public virtual TypeNode VisitTypeNode(TypeNode typeNode) {
      if (typeNode == null) return null;
      MemberList members = typeNode.Members;
      for (int i = 0; i < members.Count; i++) this.Visit(members[i]);
      return typeNode;
    }

    /// <summary>
    /// This stub visits only the body, unlike CCI, whose VisitMethod also visits the method's
    /// attributes, parameters and return type before the body.
    /// </summary>
    public virtual Method VisitMethod(Method method) {
      if (method == null) return null;
      method.Body = this.VisitBlock(method.Body);
      return method;
    }

    /// <summary>
    /// This stub returns the field untouched, unlike CCI, whose VisitField also visits the field's
    /// attributes, type and initializer expression.
    /// </summary>
    public virtual Field VisitField(Field field) {
      return field;
    }

    public virtual Property VisitProperty(Property property) {
      return property;
    }

    public virtual Event VisitEvent(Event evnt) {
      return evnt;
    }

    #endregion

    #region Statements

    public virtual Block VisitBlock(Block block) {
      if (block == null) return null;
      block.Statements = this.VisitStatementList(block.Statements);
      return block;
    }

    public virtual Statement VisitAssignmentStatement(AssignmentStatement assignment) {
      if (assignment == null) return null;
      assignment.Target = this.VisitExpression(assignment.Target);
      assignment.Source = this.VisitExpression(assignment.Source);
      return assignment;
    }

    public virtual Statement VisitExpressionStatement(ExpressionStatement statement) {
      if (statement == null) return null;
      statement.Expression = this.VisitExpression(statement.Expression);
      return statement;
    }

    public virtual Statement VisitReturn(Return Return) {
      if (Return == null) return null;
      Return.Expression = this.VisitExpression(Return.Expression);
      return Return;
    }

    public virtual Statement VisitLocalDeclarationsStatement(LocalDeclarationsStatement localDeclarations) {
      if (localDeclarations == null) return null;
      LocalDeclarationList declarations = localDeclarations.Declarations;
      if (declarations != null) {
        for (int i = 0; i < declarations.Count; i++) declarations[i] = this.VisitLocalDeclaration(declarations[i]);
      }
      return localDeclarations;
    }

    public virtual LocalDeclaration VisitLocalDeclaration(LocalDeclaration localDeclaration) {
      if (localDeclaration == null) return null;
      localDeclaration.InitialValue = this.VisitExpression(localDeclaration.InitialValue);
      return localDeclaration;
    }

    public virtual Statement VisitBranch(Branch branch) {
      if (branch == null) return null;
      branch.Condition = this.VisitExpression(branch.Condition);
      return branch;
    }

    public virtual Statement VisitSwitchInstruction(SwitchInstruction switchInstruction) {
      if (switchInstruction == null) return null;
      switchInstruction.Expression = this.VisitExpression(switchInstruction.Expression);
      return switchInstruction;
    }

    public virtual Statement VisitThrow(Throw Throw) {
      if (Throw == null) return null;
      Throw.Expression = this.VisitExpression(Throw.Expression);
      return Throw;
    }

    public virtual Statement VisitEndFinally(EndFinally endFinally) {
      return endFinally;
    }

    public virtual Statement VisitEndFilter(EndFilter endFilter) {
      if (endFilter == null) return null;
      endFilter.Value = this.VisitExpression(endFilter.Value);
      return endFilter;
    }

    public virtual Statement VisitIf(If If) {
      if (If == null) return null;
      If.Condition = this.VisitExpression(If.Condition);
      If.TrueBlock = this.VisitBlock(If.TrueBlock);
      If.FalseBlock = this.VisitBlock(If.FalseBlock);
      return If;
    }

    public virtual Statement VisitWhile(While While) {
      if (While == null) return null;
      While.Condition = this.VisitExpression(While.Condition);
      While.Body = this.VisitBlock(While.Body);
      return While;
    }

    public virtual Statement VisitDoWhile(DoWhile doWhile) {
      if (doWhile == null) return null;
      doWhile.Body = this.VisitBlock(doWhile.Body);
      doWhile.Condition = this.VisitExpression(doWhile.Condition);
      return doWhile;
    }

    public virtual Statement VisitFor(For For) {
      if (For == null) return null;
      For.Initializer = this.VisitStatementList(For.Initializer);
      For.Condition = this.VisitExpression(For.Condition);
      For.Incrementer = this.VisitStatementList(For.Incrementer);
      For.Body = this.VisitBlock(For.Body);
      return For;
    }

    public virtual Statement VisitTry(Try Try) {
      if (Try == null) return null;
      Try.TryBlock = this.VisitBlock(Try.TryBlock);
      if (Try.Catchers != null) {
        for (int i = 0; i < Try.Catchers.Count; i++) Try.Catchers[i] = (Catch)this.VisitCatch(Try.Catchers[i]);
      }
      if (Try.Filters != null) {
        for (int i = 0; i < Try.Filters.Count; i++) Try.Filters[i] = (Filter)this.VisitFilter(Try.Filters[i]);
      }
      if (Try.FaultHandlers != null) {
        for (int i = 0; i < Try.FaultHandlers.Count; i++) Try.FaultHandlers[i] = (FaultHandler)this.VisitFaultHandler(Try.FaultHandlers[i]);
      }
      if (Try.Finally != null) Try.Finally = (Finally)this.VisitFinally(Try.Finally);
      return Try;
    }

    public virtual Statement VisitCatch(Catch Catch) {
      if (Catch == null) return null;
      Catch.Variable = this.VisitExpression(Catch.Variable);
      Catch.Block = this.VisitBlock(Catch.Block);
      return Catch;
    }

    public virtual Statement VisitFilter(Filter filter) {
      if (filter == null) return null;
      filter.Expression = this.VisitExpression(filter.Expression);
      filter.Block = this.VisitBlock(filter.Block);
      return filter;
    }

    public virtual Statement VisitFinally(Finally Finally) {
      if (Finally == null) return null;
      Finally.Block = this.VisitBlock(Finally.Block);
      return Finally;
    }

    public virtual Statement VisitFaultHandler(FaultHandler faultHandler) {
      if (faultHandler == null) return null;
      faultHandler.Block = this.VisitBlock(faultHandler.Block);
      return faultHandler;
    }

    #endregion

    #region Expressions

    public virtual Expression VisitMethodCall(MethodCall call) {
      if (call == null) return null;
      call.Callee = this.VisitExpression(call.Callee);
      call.Operands = this.VisitExpressionList(call.Operands);
      return call;
    }

    public virtual Expression VisitMemberBinding(MemberBinding memberBinding) {
      if (memberBinding == null) return null;
      memberBinding.TargetObject = this.VisitExpression(memberBinding.TargetObject);
      return memberBinding;
    }

    public virtual Expression VisitConstruct(Construct cons) {
      if (cons == null) return null;
      cons.Constructor = this.VisitExpression(cons.Constructor);
      cons.Operands = this.VisitExpressionList(cons.Operands);
      return cons;
    }

    public virtual Expression VisitConstructArray(ConstructArray consArr) {
      if (consArr == null) return null;
      consArr.Operands = this.VisitExpressionList(consArr.Operands);
      consArr.Initializers = this.VisitExpressionList(consArr.Initializers);
      return consArr;
    }

    public virtual Expression VisitBinaryExpression(BinaryExpression binaryExpression) {
      if (binaryExpression == null) return null;
      binaryExpression.Operand1 = this.VisitExpression(binaryExpression.Operand1);
      binaryExpression.Operand2 = this.VisitExpression(binaryExpression.Operand2);
      return binaryExpression;
    }

    public virtual Expression VisitUnaryExpression(UnaryExpression unaryExpression) {
      if (unaryExpression == null) return null;
      unaryExpression.Operand = this.VisitExpression(unaryExpression.Operand);
      return unaryExpression;
    }

    public virtual Expression VisitTernaryExpression(TernaryExpression expression) {
      if (expression == null) return null;
      expression.Operand1 = this.VisitExpression(expression.Operand1);
      expression.Operand2 = this.VisitExpression(expression.Operand2);
      expression.Operand3 = this.VisitExpression(expression.Operand3);
      return expression;
    }

    public virtual Expression VisitAddressDereference(AddressDereference deref) {
      if (deref == null) return null;
      deref.Address = this.VisitExpression(deref.Address);
      return deref;
    }

    public virtual Expression VisitIndexer(Indexer indexer) {
      if (indexer == null) return null;
      indexer.Object = this.VisitExpression(indexer.Object);
      indexer.Operands = this.VisitExpressionList(indexer.Operands);
      return indexer;
    }

    public virtual Expression VisitAssignmentExpression(AssignmentExpression assignment) {
      if (assignment == null) return null;
      assignment.AssignmentStatement = (Statement)this.Visit(assignment.AssignmentStatement);
      return assignment;
    }

    public virtual Expression VisitPostfixExpression(PostfixExpression pExpr) {
      if (pExpr == null) return null;
      pExpr.Expression = this.VisitExpression(pExpr.Expression);
      return pExpr;
    }

    public virtual Expression VisitPrefixExpression(PrefixExpression pExpr) {
      if (pExpr == null) return null;
      pExpr.Expression = this.VisitExpression(pExpr.Expression);
      return pExpr;
    }

    public virtual Expression VisitNamedArgument(NamedArgument namedArgument) {
      if (namedArgument == null) return null;
      namedArgument.Value = this.VisitExpression(namedArgument.Value);
      return namedArgument;
    }

    public virtual Expression VisitAnonymousNestedFunction(AnonymousNestedFunction func) {
      if (func == null) return null;
      func.Body = this.VisitBlock(func.Body);
      return func;
    }

    public virtual Expression VisitLocal(Local local) {
      return local;
    }

    public virtual Expression VisitParameter(Parameter parameter) {
      return parameter;
    }

    public virtual Expression VisitThis(This This) {
      return This;
    }

    public virtual Expression VisitLiteral(Literal literal) {
      return literal;
    }

    public virtual Expression VisitIdentifier(Identifier identifier) {
      return identifier;
    }

    #endregion
  }

  /// <summary>A StandardVisitor for passes that rewrite the tree: every node a Visit* method returns is written back
  /// in place of the visited one (the base traversal stores each result into its parent); a new node that has no
  /// source context of its own takes the one of the node it replaces.</summary>
  public class BaseRewritingVisitor : StandardVisitor {
    public BaseRewritingVisitor() {
    }

    public override Expression VisitExpression(Expression expression) {
      Expression result = base.VisitExpression(expression);
      if (result != null && result != expression && result.SourceContext.Document == null) result.SourceContext = expression.SourceContext;
      return result;
    }

    public override StatementList VisitStatementList(StatementList statements) {
      if (statements == null) return null;
      for (int i = 0; i < statements.Count; i++) {
        Statement statement = statements[i];
        Statement result = (Statement)this.Visit(statement);
        if (result != null && statement != null && result != statement && result.SourceContext.Document == null) result.SourceContext = statement.SourceContext;
        statements[i] = result;
      }
      return statements;
    }
  }
}
