-- Stock functions of a yard database, made by ProvisionForInventoryAsync when they are missing.
-- A storage's stock starts at its start date: its first opening or receipt row in StorageHistory
-- (DocumentType 0 or 1). Received (in) and sent out (out) up to a date are its StorageHistory
-- movements plus its finished tickets (Status 2, not deleted) weighed into (Direction 1) or out of it,
-- each ticket dated and measured as the storage's ticket history shows it. Stock on hand is in - out.
-- One function a batch: the runner splits the file on the batch word.
CREATE FUNCTION dbo.Fn_StockInOnDate(@StorageID INT, @Date DATETIME)
RETURNS DECIMAL(18, 6)
AS
BEGIN
    RETURN (
        ISNULL((SELECT SUM(_history.AmountIn) FROM StorageHistory AS _history
            WHERE _history.StorageID = @StorageID AND ISNULL(_history.RecordDeleted, 0) = 0
            AND _history.DocumentDate BETWEEN (SELECT MIN(DocumentDate) FROM StorageHistory WHERE StorageID = @StorageID AND DocumentType IN (0, 1)) AND @Date), 0)
        + ISNULL((SELECT SUM(CASE WHEN _orderLine.M3Stk <> 0 THEN _orderLine.M3Stk ELSE ABS(_orderLine.S1_Weight - _orderLine.S2_Weight - _orderLine.AdjustmentWeight) END)
            FROM OrderLines AS _orderLine INNER JOIN Orders AS _order ON _orderLine.OrderID = _order.ID
            WHERE _orderLine.StorageID = @StorageID AND _order.Status = 2 AND _order.RecordDeleted = 0 AND _order.Direction = 1
            AND (CASE WHEN _order.DeliveryDate IS NOT NULL THEN _order.DeliveryDate ELSE _order.S2_DateTime END)
                BETWEEN (SELECT MIN(DocumentDate) FROM StorageHistory WHERE StorageID = @StorageID AND DocumentType IN (0, 1)) AND @Date), 0)
    )
END
GO
CREATE FUNCTION dbo.Fn_StockOutOnDate(@StorageID INT, @Date DATETIME)
RETURNS DECIMAL(18, 6)
AS
BEGIN
    RETURN (
        ISNULL((SELECT SUM(_history.AmountOut) FROM StorageHistory AS _history
            WHERE _history.StorageID = @StorageID AND ISNULL(_history.RecordDeleted, 0) = 0
            AND _history.DocumentDate BETWEEN (SELECT MIN(DocumentDate) FROM StorageHistory WHERE StorageID = @StorageID AND DocumentType IN (0, 1)) AND @Date), 0)
        + ISNULL((SELECT SUM(CASE WHEN _orderLine.M3Stk <> 0 THEN _orderLine.M3Stk ELSE ABS(_orderLine.S1_Weight - _orderLine.S2_Weight - _orderLine.AdjustmentWeight) END)
            FROM OrderLines AS _orderLine INNER JOIN Orders AS _order ON _orderLine.OrderID = _order.ID
            WHERE _orderLine.StorageID = @StorageID AND _order.Status = 2 AND _order.RecordDeleted = 0 AND ISNULL(_order.Direction, 0) = 0
            AND (CASE WHEN _order.DeliveryDate IS NOT NULL THEN _order.DeliveryDate ELSE _order.S2_DateTime END)
                BETWEEN (SELECT MIN(DocumentDate) FROM StorageHistory WHERE StorageID = @StorageID AND DocumentType IN (0, 1)) AND @Date), 0)
    )
END
GO
CREATE FUNCTION dbo.Fn_StockOnDate(@StorageID INT, @Date DATETIME)
RETURNS DECIMAL(18, 6)
AS
BEGIN
    RETURN (dbo.Fn_StockInOnDate(@StorageID, @Date) - dbo.Fn_StockOutOnDate(@StorageID, @Date))
END
GO
-- A weight in the database unit (AppSettings AppDBUnit) converted to the given unit, by the units' base factors.
CREATE FUNCTION dbo.Fn_WeightFromDefaultMU(@Weight DECIMAL(18, 6), @UnitID INT)
RETURNS DECIMAL(18, 6)
AS
BEGIN
    RETURN (@Weight / (SELECT BaseFactor FROM Units WHERE ID = @UnitID)
        * (SELECT BaseFactor FROM Units WHERE ID = (SELECT [Value] FROM AppSettings WHERE [Name] = 'AppDBUnit')))
END
